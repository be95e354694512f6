/*
 * Builds the main window from Communic.cfg, adding each tab page only when it reports itself
 * Enabled, and routes menu actions to those pages. Single-page CSV import and export act on the
 * selected tab. A project is an empty .dtc file with one CSV per page beside it, and each page
 * falls back to default_data files for the active device's EcrType. The batch actions walk a
 * configured command list one page at a time, chaining through each page's CommunicationFinished
 * event. A change of EcrType or localization can save to a temp project, rebuild the form and
 * reopen it, while GlobalProperties.Instance.ProjectSaved guards the close prompt.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;
using System.ComponentModel;
using Belrovik.Sybedor.Communication;

namespace MeltaVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Marks a project file. GetPageFileName swaps it for "_&lt;page&gt;.csv" to name each
        /// page's data file, and the project open and save dialogs filter on it.
        /// </summary>
        private const string ProjectFileExtension = ".dtc";
        /// <summary>
        /// Relative folder of per-device default project data. It resolves against the executable's
        /// folder because the constructor sets the current directory there.
        /// </summary>
        private const string DefaultDataDir = "default_data";

        /// <summary>
        /// Path of the temporary project written when settings change. It is set in
        /// settingToolStripMenuItem_Click and read back in SaveProjectCommunicationFinished, so it
        /// must stay unchanged between those two calls.
        /// </summary>
        private string TempProjectFileName = "";
        private IContainer components;
        /// <summary>
        /// Number of pages subscribed to SaveProjectCommunicationFinished before the temporary
        /// save. The save counts as done when SaveProjectFinishedThreads reaches this value.
        /// </summary>
        private int NumberOfSavedProjectThreads;
        /// <summary>
        /// Incremented once per CommunicationFinished raised during the temporary save, and reset
        /// to zero before each such save.
        /// </summary>
        private int SaveProjectFinishedThreads;
        /// <summary>
        /// Number of pages subscribed to OpenProjectCommunicationFinished for reopening the
        /// temporary project after the rebuild.
        /// </summary>
        private int NumberOfOpenedProjectThreads;
        /// <summary>
        /// Counts completion events while reopening. Reaching NumberOfOpenedProjectThreads triggers
        /// removal of the temp folder.
        /// </summary>
        private int OpenProjectFinishedThreads;
        /// <summary>
        /// Position in LoadCommands of the command now running. BatchLoad starts that command, and
        /// LoadFinished uses the same position to unhook the page, so the position is advanced only
        /// after the unhook.
        /// </summary>
        private int CurrentLoadCommandIndex;
        /// <summary>
        /// Command names from the LoadCommands setting, split on commas with no trimming.
        /// </summary>
        private List<string> LoadCommands;
        private int CurrentUpdateCommandIndex;
        /// <summary>
        /// Plays the same role as LoadCommands, for the Write commands of the update batch.
        /// </summary>
        private List<string> UpdateCommands;
        /// <summary>
        /// Configuration read from Communic.cfg in the executable's folder. It is recreated and
        /// merged on every InitializeComponent run and reloaded after the settings dialog closes
        /// with OK.
        /// </summary>
        private Belrovik.Sybedor.Communication.Configuration Config;

        /// <summary>
        /// Each page is created anew on every InitializeComponent run and added to tabControlMain
        /// only when Enabled. A disabled page still exists and is still called by some handlers
        /// below. Handlers attached to an earlier instance stay on that instance after a rebuild.
        /// </summary>
        private PluTabPage tabPagePlu;
        private PluReportTabPage tabPagePluReport;
        private OperatorTabPage tabPageOperator;
        private OperatorReportTabPage tabPageOperatorReport;
        private HeaderTabPage tabPageHeader;
        private DiscountTabPage tabPageDiscount;
        private EcrReportTabPage tabPageEcrReport;
        private GroupReportTabPage tabPageGroupReport;
        private StandReportTabPage tabPageStandReport;
        private ConfigurationTabPage tabPageConfiguration;
        private ReceiptFormatTabPage tabPageReceiptFormat;
        private LogoTabPage tabPageLogo;
        private LogoNTabPage tabPageLogoN;
        private JournalTabPage tabPageJournal;
        private JournalCZTabPage tabPageJournalCZ;
        private Journal2010TabPage tabPageJournal2010;
        private FMTabPage tabPageFM;
        private CurrencyTabPage tabPageCurrency;
        private DateTimeTabPage tabPageDateTime;
        private EcrInfoTabPage tabPageEcrInfo;

        /// <summary>
        /// Holds only the Enabled pages. The import and export menu actions dispatch on the Name of
        /// its selected tab.
        /// </summary>
        private TabControl tabControlMain;

        public MainForm()
        {
            // Sets the working directory to the executable's folder before anything else. The
            // relative paths default_data and temp used below then resolve there however the
            // program was started.
            Environment.CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            InitializeComponent();

            // Subscribed here rather than in InitializeComponent, so rebuilding the form for a
            // settings change does not add the handler a second time.
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
        }

        /// <summary>
        /// Asks before closing only while GlobalProperties.Instance.ProjectSaved is false. The
        /// default button is No, so pressing Enter keeps the window open.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!GlobalProperties.Instance.ProjectSaved)
            {
                if (MessageBox.Show(
                    Localization.Instance.Localize("CloseAlertMessage"),
                    Localization.Instance.Localize("CloseAlertTitle"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation,
                    MessageBoxDefaultButton.Button2) == DialogResult.No)
                {
                    // Cancelling keeps the form and its data. Answering Yes lets the close go
                    // ahead without saving.
                    e.Cancel = true;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call, as the disposing flag
            // shows, and only when it was created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            Config = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            Config.MergeConfiguration();
            Localization.Instance.LoadLocalization(Config.GetSetting("Localizations/@ActualFile"));
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            MenuStrip menuStripMain = new MenuStrip();

            tabControlMain = new TabControl();

            tabPagePlu = new PluTabPage();
            if (tabPagePlu.Enabled)
            {
                tabControlMain.TabPages.Add(tabPagePlu);
            }

            tabPagePluReport = new PluReportTabPage();
            if (tabPagePluReport.Enabled)
            {
                tabControlMain.TabPages.Add(tabPagePluReport);
            }

            tabPageOperator = new OperatorTabPage();
            if (tabPageOperator.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageOperator);
            }

            tabPageOperatorReport = new OperatorReportTabPage();
            if (tabPageOperatorReport.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageOperatorReport);
            }

            tabPageHeader = new HeaderTabPage();
            if (tabPageHeader.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageHeader);
            }

            tabPageDiscount = new DiscountTabPage();
            if (tabPageDiscount.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageDiscount);
            }

            tabPageEcrReport = new EcrReportTabPage();
            if (tabPageEcrReport.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageEcrReport);
            }

            tabPageGroupReport = new GroupReportTabPage();
            if (tabPageGroupReport.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageGroupReport);
            }

            tabPageStandReport = new StandReportTabPage();
            if (tabPageStandReport.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageStandReport);
            }

            tabPageConfiguration = new ConfigurationTabPage();
            if (tabPageConfiguration.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageConfiguration);
            }

            tabPageReceiptFormat = new ReceiptFormatTabPage();
            if (tabPageReceiptFormat.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageReceiptFormat);
            }

            tabPageLogo = new LogoTabPage();
            if (tabPageLogo.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageLogo);
            }

            tabPageLogoN = new LogoNTabPage();
            if (tabPageLogoN.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageLogoN);
            }

            tabPageJournal = new JournalTabPage();
            if (tabPageJournal.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageJournal);
            }

            tabPageJournalCZ = new JournalCZTabPage();
            if (tabPageJournalCZ.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageJournalCZ);
            }

            tabPageJournal2010 = new Journal2010TabPage();
            if (tabPageJournal2010.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageJournal2010);
            }

            tabPageFM = new FMTabPage();
            if (tabPageFM.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageFM);
            }

            tabPageCurrency = new CurrencyTabPage();
            if (tabPageCurrency.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageCurrency);
            }

            tabPageDateTime = new DateTimeTabPage();
            if (tabPageDateTime.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageDateTime);
            }

            tabPageEcrInfo = new EcrInfoTabPage();
            if (tabPageEcrInfo.Enabled)
            {
                tabControlMain.TabPages.Add(tabPageEcrInfo);
            }

            StatusStrip statusStripMain = new StatusStrip();

            menuStripMain.SuspendLayout();

            this.tabControlMain.SuspendLayout();

            this.tabPagePlu.SuspendLayout();
            this.tabPagePluReport.SuspendLayout();
            this.tabPageOperator.SuspendLayout();
            this.tabPageOperatorReport.SuspendLayout();
            this.tabPageHeader.SuspendLayout();
            this.tabPageDiscount.SuspendLayout();
            this.tabPageEcrReport.SuspendLayout();
            this.tabPageGroupReport.SuspendLayout();
            this.tabPageConfiguration.SuspendLayout();
            this.tabPageReceiptFormat.SuspendLayout();
            this.tabPageLogo.SuspendLayout();
            this.tabPageLogoN.SuspendLayout();
            this.tabPageJournal.SuspendLayout();
            this.tabPageJournalCZ.SuspendLayout();
            this.tabPageJournal2010.SuspendLayout();
            this.tabPageFM.SuspendLayout();
            this.tabPageCurrency.SuspendLayout();
            this.tabPageDateTime.SuspendLayout();
            this.tabPageEcrInfo.SuspendLayout();

            this.SuspendLayout();
            //
            // menuStripMain
            //
            menuStripMain.AutoSize = true;
            ToolStripMenuItem fileToolStripMenuItem = new ToolStripMenuItem();
            menuStripMain.Items.Add(fileToolStripMenuItem);
            fileToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.File");

            ToolStripMenuItem openToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(openToolStripMenuItem);
            openToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.Open");
            openToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.O;
            openToolStripMenuItem.Click += new EventHandler(openToolStripMenuItem_Click);

            ToolStripMenuItem saveAsToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(saveAsToolStripMenuItem);
            saveAsToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.SaveAs");
            saveAsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.S;
            saveAsToolStripMenuItem.Click += new EventHandler(saveAsToolStripMenuItem_Click);

            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem newProjectToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(newProjectToolStripMenuItem);
            newProjectToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.NewProject");
            newProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.N;
            newProjectToolStripMenuItem.Click += new EventHandler(newProjectToolStripMenuItem_Click);

            ToolStripMenuItem openProjectToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(openProjectToolStripMenuItem);
            openProjectToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.OpenProject");
            openProjectToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.O;
            openProjectToolStripMenuItem.Click += new EventHandler(openProjectToolStripMenuItem_Click);

            ToolStripMenuItem saveProjectAsToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(saveProjectAsToolStripMenuItem);
            saveProjectAsToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.SaveProjectAs");
            saveProjectAsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.S;
            saveProjectAsToolStripMenuItem.Click += new EventHandler(saveProjectAsToolStripMenuItem_Click);

            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());

            ToolStripMenuItem exitToolStripMenuItem = new ToolStripMenuItem();
            fileToolStripMenuItem.DropDownItems.Add(exitToolStripMenuItem);
            exitToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.Exit");
            exitToolStripMenuItem.Click += new EventHandler(exitToolStripMenuItem_Click);

            ToolStripMenuItem batchActionToolStripMenuItem = new ToolStripMenuItem();
            menuStripMain.Items.Add(batchActionToolStripMenuItem);
            batchActionToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.BatchAction");

            ToolStripMenuItem loadAllToolStripMenuItem = new ToolStripMenuItem();
            batchActionToolStripMenuItem.DropDownItems.Add(loadAllToolStripMenuItem);
            loadAllToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.LoadAll");
            loadAllToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.L;
            loadAllToolStripMenuItem.Click += new EventHandler(loadAllToolStripMenuItem_Click);

            ToolStripMenuItem updateAllToolStripMenuItem = new ToolStripMenuItem();
            batchActionToolStripMenuItem.DropDownItems.Add(updateAllToolStripMenuItem);
            updateAllToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.UpdateAll");
            updateAllToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.U;
            updateAllToolStripMenuItem.Click += new EventHandler(updateAllToolStripMenuItem_Click);

            ToolStripMenuItem settingsToolStripMenuItem = new ToolStripMenuItem();
            menuStripMain.Items.Add(settingsToolStripMenuItem);
            settingsToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.Settings");
            settingsToolStripMenuItem.ShortcutKeys = Keys.Control | Keys.T;
            settingsToolStripMenuItem.Click += new EventHandler(settingToolStripMenuItem_Click);

            ToolStripMenuItem aboutToolStripMenuItem = new ToolStripMenuItem();
            menuStripMain.Items.Add(aboutToolStripMenuItem);
            aboutToolStripMenuItem.Text = Localization.Instance.Localize("MainMenu.About");
            aboutToolStripMenuItem.ShortcutKeys = Keys.F1;
            aboutToolStripMenuItem.Click += new EventHandler(aboutToolStripMenuItem_Click);
            //
            // tabControlMain
            //
            tabControlMain.Dock = DockStyle.Fill;
            tabControlMain.Multiline = true;
            //
            // statusStripMain
            //
            statusStripMain.Name = "statusStrip1";
            statusStripMain.RenderMode = ToolStripRenderMode.ManagerRenderMode;
            statusStripMain.TabIndex = 2;
            statusStripMain.Text = "statusStrip1";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(800, 500);
            // the controls of the form built before are released once the event that rebuilds it has ended
            foreach (Control oldControl in Controls)
            {
                BeginInvoke(new MethodInvoker(oldControl.Dispose));
            }
            Controls.Clear();
            Controls.Add(tabControlMain);
            Controls.Add(statusStripMain);
            Controls.Add(menuStripMain);
            MainMenuStrip = menuStripMain;
            Name = "MainForm";
            RightToLeft = RightToLeft.No;
            Text = Localization.Instance.Localize("WindowTitle");
            menuStripMain.ResumeLayout(false);
            menuStripMain.PerformLayout();

            tabControlMain.ResumeLayout(false);

            this.tabPagePlu.ResumeLayout(false);
            this.tabPagePlu.PerformLayout();
            this.tabPagePluReport.ResumeLayout(false);
            this.tabPagePluReport.PerformLayout();
            this.tabPageOperator.ResumeLayout(false);
            this.tabPageOperator.PerformLayout();
            this.tabPageOperatorReport.ResumeLayout(false);
            this.tabPageOperatorReport.PerformLayout();
            this.tabPageHeader.ResumeLayout(false);
            this.tabPageHeader.PerformLayout();
            this.tabPageDiscount.ResumeLayout(false);
            this.tabPageDiscount.PerformLayout();
            this.tabPageEcrReport.ResumeLayout(false);
            this.tabPageEcrReport.PerformLayout();
            this.tabPageGroupReport.ResumeLayout(false);
            this.tabPageGroupReport.PerformLayout();
            this.tabPageStandReport.ResumeLayout(false);
            this.tabPageStandReport.PerformLayout();
            this.tabPageConfiguration.ResumeLayout(false);
            this.tabPageConfiguration.PerformLayout();
            this.tabPageReceiptFormat.ResumeLayout(false);
            this.tabPageReceiptFormat.PerformLayout();
            this.tabPageLogo.ResumeLayout(false);
            this.tabPageLogo.PerformLayout();
            this.tabPageLogoN.ResumeLayout(false);
            this.tabPageLogoN.PerformLayout();
            this.tabPageJournal.ResumeLayout(false);
            this.tabPageJournal.PerformLayout();
            this.tabPageJournalCZ.ResumeLayout(false);
            this.tabPageJournalCZ.PerformLayout();
            this.tabPageJournal2010.ResumeLayout(false);
            this.tabPageJournal2010.PerformLayout();
            this.tabPageFM.ResumeLayout(false);
            this.tabPageFM.PerformLayout();
            this.tabPageCurrency.ResumeLayout(false);
            this.tabPageCurrency.PerformLayout();
            this.tabPageDateTime.ResumeLayout(false);
            this.tabPageDateTime.PerformLayout();
            this.tabPageEcrInfo.ResumeLayout(false);
            this.tabPageEcrInfo.PerformLayout();

            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Imports a CSV into the selected tab for the pages that support it. The other pages fall
        /// through with no action.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The project is marked unsaved before the dialog opens, so even a cancelled dialog
            // makes the close prompt appear.
            GlobalProperties.Instance.ProjectSaved = false;
            // The case labels must equal the Name each page sets for itself. A page whose Name
            // matched none of them would get no action.
            switch (tabControlMain.SelectedTab.Name)
            {
                case "tabPagePlu":
                case "tabPagePluReport":
                case "tabPageOperator":
                case "tabPageOperatorReport":
                case "tabPageHeader":
                case "tabPageDiscount":
                case "tabPageEcrReport":
                case "tabPageGroupReport":
                case "tabPageStandReport":
                case "tabPageConfiguration":
                case "tabPageReceiptFormat":
                case "tabPageCurrency":
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "Csv file (*.csv)|*.csv";
                    openFileDialog.RestoreDirectory = true;

                    // The dialog is modal, so the selected tab cannot change before the inner
                    // switch reads its Name again.
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            switch (tabControlMain.SelectedTab.Name)
                            {
                                case "tabPagePlu":
                                    tabPagePlu.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPagePluReport":
                                    tabPagePluReport.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageOperator":
                                    tabPageOperator.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageOperatorReport":
                                    tabPageOperatorReport.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageHeader":
                                    // Looks up the active device ID, then that device's EcrType.
                                    // For an active ID of 3, the second query is
                                    // Devices/Device[@ID="3"]/@EcrType.
                                    string activeDeviceID = Config.GetSetting("Devices/@ActiveDeviceID");
                                    string ecrType = Config.GetSetting("Devices/Device[@ID=\"" + activeDeviceID + "\"]/@EcrType");
                                    // The header page converts imported data using the OldType
                                    // attribute of that EcrType under Settings/DeviceTypes, unlike
                                    // the plain ImportItems used by every other page here.
                                    tabPageHeader.ImportItemsAndConvertData(openFileDialog.FileName, Config.GetBoolean("Settings/DeviceTypes/DeviceType[@ID=\"" + ecrType + "\"]/@OldType", true));
                                    break;
                                case "tabPageDiscount":
                                    tabPageDiscount.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageEcrReport":
                                    tabPageEcrReport.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageGroupReport":
                                    tabPageGroupReport.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageStandReport":
                                    tabPageStandReport.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageConfiguration":
                                    tabPageConfiguration.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageReceiptFormat":
                                    tabPageReceiptFormat.ImportItems(openFileDialog.FileName);
                                    break;
                                case "tabPageCurrency":
                                    tabPageCurrency.ImportItems(openFileDialog.FileName);
                                    break;
                            }
                        }
                        catch (Exception exception)
                        {
                            // Any import failure is passed to ErrorMessage.Write, and the project
                            // stays marked unsaved.
                            ErrorMessage.Write(exception);
                        }
                    }
                    break;
                // The logo, journal, FM, DateTime and EcrInfo pages have no CSV import from this
                // menu.
                case "tabPageLogo":
                case "tabPageLogoN":
                case "tabPageJournal":
                case "tabPageJournalCZ":
                case "tabPageJournal2010":
                case "tabPageFM":
                case "tabPageDateTime":
                case "tabPageEcrInfo":
                    break;
            }
        }

        /// <summary>
        /// Exports the selected tab to a CSV. It leaves ProjectSaved as it was, because a
        /// single-page export does not save the project.
        /// </summary>
        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            switch (tabControlMain.SelectedTab.Name)
            {
                case "tabPagePlu":
                case "tabPagePluReport":
                case "tabPageOperator":
                case "tabPageOperatorReport":
                case "tabPageHeader":
                case "tabPageDiscount":
                case "tabPageEcrReport":
                case "tabPageGroupReport":
                case "tabPageStandReport":
                case "tabPageConfiguration":
                case "tabPageReceiptFormat":
                case "tabPageCurrency":
                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    // AddExtension appends .csv when the typed name has no extension, matching the
                    // only filter.
                    saveFileDialog.AddExtension = true;
                    saveFileDialog.Filter = "Csv file (*.csv)|*.csv";
                    saveFileDialog.RestoreDirectory = true;

                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            switch (tabControlMain.SelectedTab.Name)
                            {
                                case "tabPagePlu":
                                    tabPagePlu.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPagePluReport":
                                    tabPagePluReport.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageOperator":
                                    tabPageOperator.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageOperatorReport":
                                    tabPageOperatorReport.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageHeader":
                                    tabPageHeader.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageDiscount":
                                    tabPageDiscount.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageEcrReport":
                                    tabPageEcrReport.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageGroupReport":
                                    tabPageGroupReport.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageStandReport":
                                    tabPageStandReport.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageConfiguration":
                                    tabPageConfiguration.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageReceiptFormat":
                                    tabPageReceiptFormat.ExportItems(saveFileDialog.FileName);
                                    break;
                                case "tabPageCurrency":
                                    tabPageCurrency.ExportItems(saveFileDialog.FileName);
                                    break;
                            }
                        }
                        catch (Exception exception)
                        {
                            ErrorMessage.Write(exception);
                        }
                    }
                    break;
                // The same pages that have no import also have no CSV export from this menu.
                case "tabPageLogo":
                case "tabPageLogoN":
                case "tabPageJournal":
                case "tabPageJournalCZ":
                case "tabPageJournal2010":
                case "tabPageFM":
                case "tabPageDateTime":
                case "tabPageEcrInfo":
                    break;
            }
        }

        /// <summary>
        /// Resets the pages to the defaults of the active device's EcrType. The prompt text is a
        /// fixed English string, not localized.
        /// </summary>
        private void newProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("This action will clear all displayed data. Do you wish to continue?", "Warning", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Set before any import, so a failure partway through still leaves the project
                // marked unsaved.
                GlobalProperties.Instance.ProjectSaved = false;
                string activeDeviceID = Config.GetSetting("Devices/@ActiveDeviceID");
                string ecrType = Config.GetSetting("Devices/Device[@ID=\"" + activeDeviceID + "\"]/@EcrType");
                // For an EcrType of X1 this gives default_data\X1.dtc, from which GetPageFileName
                // makes default_data\X1_plu.csv, default_data\X1_header.csv and so on.
                string defaultFileName = Path.Combine(DefaultDataDir, ecrType) + ProjectFileExtension;

                // Every page is reset here whether or not it is Enabled. An exception from any
                // import leaves this handler directly, so the pages after it keep their current
                // data.
                tabPagePluReport.ImportItems(GetPageFileName(defaultFileName, "plureport"));
                tabPageOperator.ImportItems(GetPageFileName(defaultFileName, "operator"));
                tabPageOperatorReport.ImportItems(GetPageFileName(defaultFileName, "operatorreport"));
                tabPageHeader.ImportItems(GetPageFileName(defaultFileName, "header"));
                tabPageDiscount.ImportItems(GetPageFileName(defaultFileName, "discount"));
                tabPageEcrReport.ImportItems(GetPageFileName(defaultFileName, "ecrreport"));
                tabPageGroupReport.ImportItems(GetPageFileName(defaultFileName, "groupreport"));
                tabPageStandReport.ImportItems(GetPageFileName(defaultFileName, "standreport"));
                tabPageConfiguration.ImportItems(GetPageFileName(defaultFileName, "configuration"));
                tabPageReceiptFormat.ImportItems(GetPageFileName(defaultFileName, "receiptformat"));
                tabPagePlu.ImportItems(GetPageFileName(defaultFileName, "plu"));
                // Logo, journal and FM pages hold no project data, so they are cleared rather than
                // loaded from defaults.
                tabPageLogo.ClearPreloadedLogo();
                tabPageLogoN.ClearPreloadedLogo();
                tabPageJournal.ClearLoadedJournal();
                tabPageJournalCZ.ClearLoadedJournal();
                tabPageJournal2010.ClearLoadedJournal();
                tabPageFM.ClearLoadedJournal();
                tabPageCurrency.ImportItems(GetPageFileName(defaultFileName, "currency"));
                // The DateTime and EcrInfo pages are emptied as well; no project or default file
                // feeds them.
                tabPageDateTime.ClearItems();
                tabPageEcrInfo.ClearEcrInfo();
            }
        }

        /// <summary>
        /// Marks the project unsaved, then loads the chosen .dtc project. Cancelling the dialog
        /// still leaves ProjectSaved false.
        /// </summary>
        private void openProjectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GlobalProperties.Instance.ProjectSaved = false;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Sybedor file (*.dtc)|*.dtc";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                OpenProject(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Loads each Enabled page from its CSV beside fileName, falling back page by page to the
        /// default file of the active EcrType when the project has none for it. Pages that
        /// SaveProjectAs skipped therefore come back with defaults, and disabled pages are not
        /// touched.
        /// </summary>
        private void OpenProject(String fileName)
        {
            try
            {
                string activeDeviceID = Config.GetSetting("Devices/@ActiveDeviceID");
                string ecrType = Config.GetSetting("Devices/Device[@ID=\"" + activeDeviceID + "\"]/@EcrType");
                // For a project C:\p\shop.dtc the PLU file is C:\p\shop_plu.csv. If that file is
                // absent, default_data\<EcrType>_plu.csv is used instead.
                string defaultFileName = Path.Combine(DefaultDataDir, ecrType) + ProjectFileExtension;

                if (tabPagePluReport.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "plureport")))
                    {
                        tabPagePluReport.ImportItems(GetPageFileName(fileName, "plureport"));
                    }
                    else
                    {
                        tabPagePluReport.ImportItems(GetPageFileName(defaultFileName, "plureport"));
                    }
                }
                if (tabPageOperator.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "operator")))
                    {
                        tabPageOperator.ImportItems(GetPageFileName(fileName, "operator"));
                    }
                    else
                    {
                        tabPageOperator.ImportItems(GetPageFileName(defaultFileName, "operator"));
                    }
                }
                if (tabPageOperatorReport.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "operatorreport")))
                    {
                        tabPageOperatorReport.ImportItems(GetPageFileName(fileName, "operatorreport"));
                    }
                    else
                    {
                        tabPageOperatorReport.ImportItems(GetPageFileName(defaultFileName, "operatorreport"));
                    }
                }
                if (tabPageHeader.Enabled)
                {
                    // Header data from a project file goes through conversion for the current
                    // device type. The default header file is imported as it is.
                    if (File.Exists(GetPageFileName(fileName, "header")))
                    {
                        tabPageHeader.ImportItemsAndConvertData(GetPageFileName(fileName, "header"), Config.GetBoolean("Settings/DeviceTypes/DeviceType[@ID=\"" + ecrType + "\"]/@OldType", true));
                    }
                    else
                    {
                        tabPageHeader.ImportItems(GetPageFileName(defaultFileName, "header"));
                    }
                }
                if (tabPageDiscount.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "discount")))
                    {
                        tabPageDiscount.ImportItems(GetPageFileName(fileName, "discount"));
                    }
                    else
                    {
                        tabPageDiscount.ImportItems(GetPageFileName(defaultFileName, "discount"));
                    }
                }
                if (tabPageEcrReport.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "ecrreport")))
                    {
                        tabPageEcrReport.ImportItems(GetPageFileName(fileName, "ecrreport"));
                    }
                    else
                    {
                        tabPageEcrReport.ImportItems(GetPageFileName(defaultFileName, "ecrreport"));
                    }
                }
                if (tabPageGroupReport.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "groupreport")))
                    {
                        tabPageGroupReport.ImportItems(GetPageFileName(fileName, "groupreport"));
                    }
                    else
                    {
                        tabPageGroupReport.ImportItems(GetPageFileName(defaultFileName, "groupreport"));
                    }
                }
                if (tabPageStandReport.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "standreport")))
                    {
                        tabPageStandReport.ImportItems(GetPageFileName(fileName, "standreport"));
                    }
                    else
                    {
                        tabPageStandReport.ImportItems(GetPageFileName(defaultFileName, "standreport"));
                    }
                }
                if (tabPageConfiguration.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "configuration")))
                    {
                        tabPageConfiguration.ImportItems(GetPageFileName(fileName, "configuration"));
                    }
                    else
                    {
                        tabPageConfiguration.ImportItems(GetPageFileName(defaultFileName, "configuration"));
                    }
                }
                if (tabPageReceiptFormat.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "receiptformat")))
                    {
                        tabPageReceiptFormat.ImportItems(GetPageFileName(fileName, "receiptformat"));
                    }
                    else
                    {
                        tabPageReceiptFormat.ImportItems(GetPageFileName(defaultFileName, "receiptformat"));
                    }
                }
                if (tabPagePlu.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "plu")))
                    {
                        tabPagePlu.ImportItems(GetPageFileName(fileName, "plu"));
                    }
                    else
                    {
                        tabPagePlu.ImportItems(GetPageFileName(defaultFileName, "plu"));
                    }
                }
                if (tabPageCurrency.Enabled)
                {
                    if (File.Exists(GetPageFileName(fileName, "currency")))
                    {
                        tabPageCurrency.ImportItems(GetPageFileName(fileName, "currency"));
                    }
                    else
                    {
                        tabPageCurrency.ImportItems(GetPageFileName(defaultFileName, "currency"));
                    }
                }
            }
            catch (Exception exception)
            {
                // One catch covers all pages. A failure therefore stops the remaining pages, which
                // keep their previous data, and the exception goes to ErrorMessage.Write.
                ErrorMessage.Write(exception);
            }
        }

        /// <summary>
        /// Saves the whole project under the chosen .dtc name. The dialog appends .dtc when no
        /// extension is typed, which GetPageFileName needs in order to derive the page names.
        /// </summary>
        private void saveProjectAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.AddExtension = true;
            saveFileDialog.Filter = "Sybedor file (*.dtc)|*.dtc";
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                SaveProjectAs(saveFileDialog.FileName);
            }
        }

        /// <summary>
        /// Writes an empty file at fileName so the project can be picked in the .dtc open dialog,
        /// then one CSV per page. A page is exported only when the active device enables its read
        /// command and the page is Enabled. These are the same twelve pairs the settings handler
        /// counts, and its completion counting depends on that match.
        /// </summary>
        private void SaveProjectAs(String fileName)
        {
            try
            {
                // Creates the file or truncates an existing one. The page data lives only in the
                // sibling CSV files.
                File.WriteAllText(fileName, "");
                string activeDeviceID = Config.GetSetting("Devices/@ActiveDeviceID");
                // Built for the active device, so CommandEnabled answers for that device's command
                // set.
                SybedorCommand command = new SybedorCommand(activeDeviceID);
                // The PluReport page is tied to TRead0, while Read0 gates the Plu page further
                // down.
                if (command.CommandEnabled("TRead0") && tabPagePluReport.Enabled)
                {
                    tabPagePluReport.ExportItems(GetPageFileName(fileName, "plureport"));
                }
                if (command.CommandEnabled("Read2") && tabPageOperator.Enabled)
                {
                    tabPageOperator.ExportItems(GetPageFileName(fileName, "operator"));
                }
                if (command.CommandEnabled("Read11") && tabPageOperatorReport.Enabled)
                {
                    tabPageOperatorReport.ExportItems(GetPageFileName(fileName, "operatorreport"));
                }
                if (command.CommandEnabled("Read6") && tabPageHeader.Enabled)
                {
                    tabPageHeader.ExportItems(GetPageFileName(fileName, "header"));
                }
                if (command.CommandEnabled("Read4") && tabPageDiscount.Enabled)
                {
                    tabPageDiscount.ExportItems(GetPageFileName(fileName, "discount"));
                }
                if (command.CommandEnabled("Read12") && tabPageEcrReport.Enabled)
                {
                    tabPageEcrReport.ExportItems(GetPageFileName(fileName, "ecrreport"));
                }
                if (command.CommandEnabled("Read10") && tabPageGroupReport.Enabled)
                {
                    tabPageGroupReport.ExportItems(GetPageFileName(fileName, "groupreport"));
                }
                if (command.CommandEnabled("Read3") && tabPageStandReport.Enabled)
                {
                    tabPageStandReport.ExportItems(GetPageFileName(fileName, "standreport"));
                }
                if (command.CommandEnabled("Read1") && tabPageConfiguration.Enabled)
                {
                    tabPageConfiguration.ExportItems(GetPageFileName(fileName, "configuration"));
                }
                if (command.CommandEnabled("Read5") && tabPageReceiptFormat.Enabled)
                {
                    tabPageReceiptFormat.ExportItems(GetPageFileName(fileName, "receiptformat"));
                }
                if (command.CommandEnabled("Read0") && tabPagePlu.Enabled)
                {
                    tabPagePlu.ExportItems(GetPageFileName(fileName, "plu"));
                }
                if (command.CommandEnabled("Read15") && tabPageCurrency.Enabled)
                {
                    tabPageCurrency.ExportItems(GetPageFileName(fileName, "currency"));
                }

                // Reached only when every export succeeded. An exception skips this line, and the
                // project stays unsaved.
                GlobalProperties.Instance.ProjectSaved = true;
            }
            catch (Exception exception)
            {
                ErrorMessage.Write(exception);
            }
        }

        /// <summary>
        /// Derives a page file from a project name by replacing .dtc with _&lt;pageName&gt;.csv, so
        /// shop.dtc with plu gives shop_plu.csv. The match is case-sensitive, so the base name must
        /// contain .dtc exactly for the result to differ from it.
        /// </summary>
        private string GetPageFileName(string baseFileName, string pageName)
        {
            return baseFileName.Replace(ProjectFileExtension, "_" + pageName + ".csv");
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, so unsaved work still triggers the confirmation.
            Close();
        }

        /// <summary>
        /// Shows the settings dialog. If the device type or localization changed, it either
        /// rebuilds the form and carries the current data across through a temporary project, or
        /// rebuilds it with fresh pages after an optional save. Old values are read before the
        /// dialog so they can be compared after Config.Reload.
        /// </summary>
        private void settingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string activeDeviceIDOld = Config.GetSetting("Devices/@ActiveDeviceID");
            string ecrTypeOld = Config.GetSetting("Devices/Device[@ID=\"" + activeDeviceIDOld + "\"]/@EcrType");
            string localizationOld = Config.GetSetting("Localizations/@ActualFile");
            SettingsForm settingsForm = new SettingsForm();

            if (settingsForm.ShowDialog() == DialogResult.OK)
            {
                // Reloads Config so the reads below see what the dialog stored.
                Config.Reload();
                string activeDeviceID = Config.GetSetting("Devices/@ActiveDeviceID");
                string ecrType = Config.GetSetting("Devices/Device[@ID=\"" + activeDeviceID + "\"]/@EcrType");
                // A change of active device that keeps the same EcrType does not rebuild the form,
                // and neither does any other setting change.
                if (ecrTypeOld != ecrType || localizationOld != Config.GetSetting("Localizations/@ActualFile"))
                {
                    bool reloadProject = false;
                    // Yes is the default button here. Yes keeps the displayed data by saving it to
                    // a temporary project and reopening it after the rebuild.
                    if (MessageBox.Show(Localization.Instance.Localize("ReloadProjectAlertMessage"),
                        Localization.Instance.Localize("ReloadProjectAlertTitle"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    {
                        reloadProject = true;
                    }
                    else
                    {
                        reloadProject = false;
                        if (MessageBox.Show(Localization.Instance.Localize("SaveProjectAlertMessage"),
                        Localization.Instance.Localize("SaveProjectAlertTitle"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            // Runs the normal Save Project As dialog. The form is rebuilt below
                            // whether or not the user actually saves.
                            saveProjectAsToolStripMenuItem_Click(sender, e);
                        }
                    }

                    if (reloadProject)
                    {
                        // The temp folder is relative to the executable's folder set in the
                        // constructor. It is deleted as a whole once reopening finishes.
                        if (!Directory.Exists("temp"))
                        {
                            Directory.CreateDirectory("temp");
                        }
                        // The name starts with a 14-digit local timestamp in yyyyMMddHHmmss form
                        // and ends with the project extension, so GetPageFileName can derive the
                        // page files from it.
                        TempProjectFileName = Path.Combine("temp", DateTime.Now.ToString("yyyyMMddHHmmss") + "_datecsproject" + ProjectFileExtension);

                        // Both counters are reset before subscribing, so completions from this
                        // save start from zero.
                        SaveProjectFinishedThreads = 0;
                        NumberOfSavedProjectThreads = 0;
                        // Uses the device chosen in the dialog, the same one SaveProjectAs reads
                        // from the reloaded Config, so the pages subscribed here match the ones it
                        // will export.
                        SybedorCommand command = new SybedorCommand(activeDeviceID);
                        // Each page that SaveProjectAs will export is subscribed and counted, and
                        // the count relies on each of them raising CommunicationFinished once. For
                        // example, with ten of the twelve commands enabled and all pages Enabled,
                        // NumberOfSavedProjectThreads ends at 10.
                        if (command.CommandEnabled("Read2") && tabPageOperator.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageOperator.CommunicationFinished += SaveProjectCommunicationFinished;
                        }

                        if (command.CommandEnabled("Read6") && tabPageHeader.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageHeader.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read4") && tabPageDiscount.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageDiscount.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read12") && tabPageEcrReport.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageEcrReport.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read10") && tabPageGroupReport.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageGroupReport.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read3") && tabPageStandReport.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageStandReport.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read1") && tabPageConfiguration.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageConfiguration.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read5") && tabPageReceiptFormat.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageReceiptFormat.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read0") && tabPagePlu.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPagePlu.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read15") && tabPageCurrency.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageCurrency.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("TRead0") && tabPagePluReport.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPagePluReport.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        if (command.CommandEnabled("Read11") && tabPageOperatorReport.Enabled)
                        {
                            NumberOfSavedProjectThreads++;
                            tabPageOperatorReport.CommunicationFinished += SaveProjectCommunicationFinished;
                        }
                        // The temporary save must not count as the user's save. ProjectSaved is
                        // therefore restored to its earlier value after SaveProjectAs sets it to
                        // true.
                        bool projectSaved = GlobalProperties.Instance.ProjectSaved;
                        SaveProjectAs(TempProjectFileName);
                        GlobalProperties.Instance.ProjectSaved = projectSaved;
                    }
                    else
                    {
                        // Rebuilds the form with the new settings. The pages are created fresh, so
                        // the data shown before is not carried over by this path.
                        InitializeComponent();
                    }
                }
            }
            // Disposed whether or not OK was pressed.
            settingsForm.Dispose();
        }

        /// <summary>
        /// Counts completion events from the temporary save, and the final one starts the rebuild
        /// and the reopen. The cancelled flag does not change the counting.
        /// </summary>
        private void SaveProjectCommunicationFinished(bool cancelled)
        {
            SaveProjectFinishedThreads++;
            // Using >= fires on the first event that reaches the count. The handlers are removed
            // in the same step, so later events do not reach this method.
            if (SaveProjectFinishedThreads >= NumberOfSavedProjectThreads)
            {
                // Handlers are removed from the current page instances before InitializeComponent
                // replaces them. Afterwards the fields point to new pages, and these removals
                // could no longer reach the old ones.
                tabPageOperator.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageHeader.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageDiscount.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageEcrReport.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageGroupReport.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageStandReport.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageConfiguration.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageReceiptFormat.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPagePlu.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageCurrency.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPagePluReport.CommunicationFinished -= SaveProjectCommunicationFinished;
                tabPageOperatorReport.CommunicationFinished -= SaveProjectCommunicationFinished;

                // Reset before subscribing so the reopen counts only its own completion events.
                OpenProjectFinishedThreads = 0;
                NumberOfOpenedProjectThreads = 0;

                // Rebuilds the menus, the pages and Config with the new device type and
                // localization. The Enabled values read below come from these new pages.
                InitializeComponent();

                // Only Enabled pages are counted because OpenProject imports only those. It covers
                // the same twelve kinds checked here, so both sets match.
                if (tabPageOperator.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageOperator.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageHeader.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageHeader.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageDiscount.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageDiscount.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageEcrReport.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageEcrReport.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageGroupReport.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageGroupReport.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageStandReport.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageStandReport.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageConfiguration.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageConfiguration.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageReceiptFormat.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageReceiptFormat.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPagePlu.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPagePlu.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageCurrency.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageCurrency.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPagePluReport.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPagePluReport.CommunicationFinished += OpenProjectCommunicationFinished;
                }
                if (tabPageOperatorReport.Enabled)
                {
                    NumberOfOpenedProjectThreads++;
                    tabPageOperatorReport.CommunicationFinished += OpenProjectCommunicationFinished;
                }

                // Reads back the temporary project. Pages whose CSV the save skipped get the new
                // EcrType's defaults, and header data is converted for the new type.
                OpenProject(TempProjectFileName);
            }
        }

        /// <summary>
        /// Counts completion events from the reopen. Once every subscribed page has reported, it
        /// unhooks itself and deletes the temp folder with everything in it.
        /// </summary>
        private void OpenProjectCommunicationFinished(bool cancelled)
        {
            OpenProjectFinishedThreads++;
            if (OpenProjectFinishedThreads >= NumberOfOpenedProjectThreads)
            {
                tabPageOperator.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageHeader.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageDiscount.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageEcrReport.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageGroupReport.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageStandReport.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageConfiguration.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageReceiptFormat.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPagePlu.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageCurrency.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPagePluReport.CommunicationFinished -= OpenProjectCommunicationFinished;
                tabPageOperatorReport.CommunicationFinished -= OpenProjectCommunicationFinished;

                // Deletes the whole temp folder recursively, not only TempProjectFileName and its
                // CSV files.
                Directory.Delete("temp", true);
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Shown modally, so Dispose runs only after the window is closed.
            About about = new About();
            about.ShowDialog();
            about.Dispose();
        }

        /// <summary>
        /// Starts the load batch from the comma-separated LoadCommands setting. For example,
        /// Read0,Read2 gives two steps: tabPagePlu, then tabPageOperator. Entries are not trimmed,
        /// so a space after a comma makes that entry match no case and it is skipped.
        /// </summary>
        private void loadAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string loadCommands = Config.GetSetting("BatchActions/@LoadCommands", true);
            if (string.IsNullOrEmpty(loadCommands))
            {
                // An empty or missing setting raises out of the click handler before any batch
                // state changes.
                throw SybedorException.Throw("LoadCommands attribute not specified in configuration.", "99");
            }
            // Resetting the index and replacing the list starts a fresh run. Split always yields
            // at least one entry, so index 0 exists.
            CurrentLoadCommandIndex = 0;
            LoadCommands = new List<string>();
            LoadCommands.AddRange(loadCommands.Split(','));

            BatchLoad();
        }

        /// <summary>
        /// Runs the load for the current command: it hooks LoadFinished to that page, shows the
        /// page and starts LoadItems, then returns and waits for the page's CommunicationFinished.
        /// A command that is unknown or whose page is disabled calls LoadFinished(false) directly,
        /// which moves on at once, so a run of skips becomes nested calls.
        /// </summary>
        private void BatchLoad()
        {
            switch (LoadCommands[CurrentLoadCommandIndex])
            {
                case "Read0":
                    if (tabPagePlu.Enabled)
                    {
                        // Hooked before LoadItems starts, so a completion raised during the call
                        // is not missed.
                        tabPagePlu.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPagePlu;
                        tabPagePlu.LoadItems();
                        // Returning here leaves the next step to LoadFinished, called through the
                        // page's event when its communication ends.
                        return;
                    }
                    break;
                case "Read2":
                    if (tabPageOperator.Enabled)
                    {
                        tabPageOperator.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageOperator;
                        tabPageOperator.LoadItems();
                        return;
                    }
                    break;
                case "Read6":
                    if (tabPageHeader.Enabled)
                    {
                        tabPageHeader.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageHeader;
                        tabPageHeader.LoadItems();
                        return;
                    }
                    break;
                case "Read4":
                    if (tabPageDiscount.Enabled)
                    {
                        tabPageDiscount.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageDiscount;
                        tabPageDiscount.LoadItems();
                        return;
                    }
                    break;
                case "Read12":
                    if (tabPageEcrReport.Enabled)
                    {
                        tabPageEcrReport.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageEcrReport;
                        tabPageEcrReport.LoadItems();
                        return;
                    }
                    break;
                case "Read10":
                    if (tabPageGroupReport.Enabled)
                    {
                        tabPageGroupReport.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageGroupReport;
                        tabPageGroupReport.LoadItems();
                        return;
                    }
                    break;
                case "Read3":
                    if (tabPageStandReport.Enabled)
                    {
                        tabPageStandReport.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageStandReport;
                        tabPageStandReport.LoadItems();
                        return;
                    }
                    break;
                case "Read1":
                    if (tabPageConfiguration.Enabled)
                    {
                        tabPageConfiguration.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageConfiguration;
                        tabPageConfiguration.LoadItems();
                        return;
                    }
                    break;
                case "Read5":
                    if (tabPageReceiptFormat.Enabled)
                    {
                        tabPageReceiptFormat.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageReceiptFormat;
                        tabPageReceiptFormat.LoadItems();
                        return;
                    }
                    break;
                case "Read15":
                    if (tabPageCurrency.Enabled)
                    {
                        tabPageCurrency.CommunicationFinished += LoadFinished;
                        tabControlMain.SelectedTab = tabPageCurrency;
                        tabPageCurrency.LoadItems();
                        return;
                    }
                    break;
            }

            // Skip path: advances to the next command without any communication.
            LoadFinished(false);
        }

        /// <summary>
        /// Unhooks LoadFinished from the page of the current command, then advances the index and
        /// starts the next command unless the list is done or this step was cancelled. The unhook
        /// must come first because it depends on the index that is about to advance.
        /// </summary>
        private void LoadFinished(bool cancelled)
        {
            switch (LoadCommands[CurrentLoadCommandIndex])
            {
                case "Read0":
                    tabPagePlu.CommunicationFinished -= LoadFinished;
                    break;
                case "Read2":
                    tabPageOperator.CommunicationFinished -= LoadFinished;
                    break;
                case "Read6":
                    tabPageHeader.CommunicationFinished -= LoadFinished;
                    break;
                case "Read4":
                    tabPageDiscount.CommunicationFinished -= LoadFinished;
                    break;
                case "Read12":
                    tabPageEcrReport.CommunicationFinished -= LoadFinished;
                    break;
                case "Read10":
                    tabPageGroupReport.CommunicationFinished -= LoadFinished;
                    break;
                case "Read3":
                    tabPageStandReport.CommunicationFinished -= LoadFinished;
                    break;
                case "Read1":
                    tabPageConfiguration.CommunicationFinished -= LoadFinished;
                    break;
                case "Read5":
                    tabPageReceiptFormat.CommunicationFinished -= LoadFinished;
                    break;
                case "Read15":
                    tabPageCurrency.CommunicationFinished -= LoadFinished;
                    break;
            }

            CurrentLoadCommandIndex++;

            // A cancelled step ends the batch. The remaining commands are not run, and the index
            // is left just past the cancelled one.
            if (CurrentLoadCommandIndex < LoadCommands.Count && !cancelled)
            {
                BatchLoad();
            }
        }

        /// <summary>
        /// Starts the update batch from the UpdateCommands setting, split like LoadCommands. Only
        /// Write0, Write2, Write6, Write4, Write1, Write5 and Write15 reach a page; any other entry
        /// is skipped.
        /// </summary>
        private void updateAllToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string updateCommands = Config.GetSetting("BatchActions/@UpdateCommands", true);
            if (string.IsNullOrEmpty(updateCommands))
            {
                // As with loading, an empty or missing setting raises before the index or list is
                // touched.
                throw SybedorException.Throw("UpdateCommands attribute not specified in configuration.", "99");
            }
            CurrentUpdateCommandIndex = 0;
            UpdateCommands = new List<string>();
            UpdateCommands.AddRange(updateCommands.Split(','));
            BatchUpdate();
        }

        /// <summary>
        /// Mirrors BatchLoad for writes: it hooks UpdateFinished, shows the page and calls
        /// UpdateItems, or goes straight to UpdateFinished(false) for an unknown command or a
        /// disabled page.
        /// </summary>
        private void BatchUpdate()
        {
            switch (UpdateCommands[CurrentUpdateCommandIndex])
            {
                case "Write0":
                    if (tabPagePlu.Enabled)
                    {
                        tabPagePlu.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPagePlu;
                        tabPagePlu.UpdateItems();
                        return;
                    }
                    break;
                case "Write2":
                    if (tabPageOperator.Enabled)
                    {
                        tabPageOperator.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageOperator;
                        tabPageOperator.UpdateItems();
                        return;
                    }
                    break;
                case "Write6":
                    if (tabPageHeader.Enabled)
                    {
                        tabPageHeader.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageHeader;
                        tabPageHeader.UpdateItems();
                        return;
                    }
                    break;
                case "Write4":
                    if (tabPageDiscount.Enabled)
                    {
                        tabPageDiscount.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageDiscount;
                        tabPageDiscount.UpdateItems();
                        return;
                    }
                    break;
                case "Write1":
                    if (tabPageConfiguration.Enabled)
                    {
                        tabPageConfiguration.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageConfiguration;
                        tabPageConfiguration.UpdateItems();
                        return;
                    }
                    break;
                case "Write5":
                    if (tabPageReceiptFormat.Enabled)
                    {
                        tabPageReceiptFormat.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageReceiptFormat;
                        tabPageReceiptFormat.UpdateItems();
                        return;
                    }
                    break;
                case "Write15":
                    if (tabPageCurrency.Enabled)
                    {
                        tabPageCurrency.CommunicationFinished += UpdateFinished;
                        tabControlMain.SelectedTab = tabPageCurrency;
                        tabPageCurrency.UpdateItems();
                        return;
                    }
                    break;
            }

            // Skip path: advances to the next write without any communication.
            UpdateFinished(false);
        }

        /// <summary>
        /// Mirrors LoadFinished: it unhooks the current page, advances CurrentUpdateCommandIndex
        /// and continues unless the list is done or the step was cancelled.
        /// </summary>
        private void UpdateFinished(bool cancelled)
        {
            switch (UpdateCommands[CurrentUpdateCommandIndex])
            {
                case "Write0":
                    tabPagePlu.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write2":
                    tabPageOperator.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write6":
                    tabPageHeader.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write4":
                    tabPageDiscount.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write1":
                    tabPageConfiguration.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write5":
                    tabPageReceiptFormat.CommunicationFinished -= UpdateFinished;
                    break;
                case "Write15":
                    tabPageCurrency.CommunicationFinished -= UpdateFinished;
                    break;
            }

            CurrentUpdateCommandIndex++;

            // A cancelled write stops the rest of the batch.
            if (CurrentUpdateCommandIndex < UpdateCommands.Count && !cancelled)
            {
                BatchUpdate();
            }
        }
    }
}

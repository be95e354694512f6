/*
 * Replays the library calls that MeltaVio's pages make against device 1. The tests load and write
 * back each kind of item in the order of the batch actions, check the bundled default CSV data of
 * each device type against the command rules, read ECR info fields at their configured positions,
 * and probe a serial port for a device. Each test reads Communic.cfg from the fixture folder that
 * the constructor makes the working directory. One test rewrites the device's EcrType and saves it
 * before each SybedorCommand is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Sybedor.Tests
{
    /// <summary>
    /// MeltaVio's jobs through the library calls that its tab pages and dialogs make
    /// (the pages themselves find Communic.cfg through the program's own path).
    /// </summary>
    public class MeltaVioJobTests : IClassFixture<StandIns>
    {
        public MeltaVioJobTests(StandIns standIns)
        {
            Environment.CurrentDirectory = standIns.Folder;
        }

        [Fact]
        public void LoadAllAndUpdateAllInTheOrderOfTheBatchActions()
        {
            Configuration config = new Configuration("Communic.cfg");
            SybedorCommand command = new SybedorCommand("1");
            using (SybedorProvider ecr = new SybedorProvider("1"))
            {
                // DirectID mode is used for all reads and writes here.
                ecr.Mode = CommunicationMode.DirectID;
                // Commands run in the configured LoadCommands order.
                foreach (string readCommand in config.GetSetting("BatchActions/@LoadCommands").Split(','))
                {
                    Assert.True(command.CommandEnabled(readCommand), readCommand);
                    List<string> items = new List<string>();
                    // Reading stops at the page limit or when the device throws with Cause
                    // EndCode; any other exception fails the test. A device with five operators
                    // ends on the sixth read and keeps five items.
                    try
                    {
                        // the PLU page loads its range, 1 to 10; the others all items
                        while (items.Count < (readCommand == "Read0" ? 10 : 100))
                        {
                            items.Add(ecr.ReadItemData(readCommand, items.Count + 1));
                        }
                    }
                    catch (ApplicationException end)
                    {
                        Assert.Equal("EndCode", end.Data["Cause"]);
                    }
                    Assert.NotEmpty(items);
                    // Every item read must pass the validation used when data is entered.
                    items.ForEach(item => command.CheckData(readCommand, item));

                    // Read0 maps to Write0, and the write runs only when UpdateCommands names it.
                    string writeCommand = readCommand.Replace("Read", "Write");
                    if (config.GetSetting("BatchActions/@UpdateCommands").Contains(writeCommand))
                    {
                        // Writing the first item back and reading it again must return the same
                        // text.
                        Assert.True(ecr.WriteItem(writeCommand, 1, items[0]), writeCommand);
                        Assert.Equal(items[0], ecr.ReadItemData(readCommand, 1));
                    }
                }
            }
        }

        [Fact]
        public void DefaultDataOfEachDeviceTypeKeepsTheRulesOfItsPage()
        {
            // Maps each default-data file prefix to the read command whose rules validate its
            // rows.
            Dictionary<string, string> pages = new Dictionary<string, string>()
            {
                { "plu", "Read0" }, { "plureport", "TRead0" }, { "operator", "Read2" }, { "operatorreport", "Read11" },
                { "header", "Read6" }, { "discount", "Read4" }, { "ecrreport", "Read12" }, { "groupreport", "Read10" },
                { "standreport", "Read3" }, { "configuration", "Read1" }, { "receiptformat", "Read5" }, { "currency", "Read15" }
            };
            Configuration config = new Configuration("Communic.cfg");
            foreach (string ecrType in new string[] { "0", "1" })
            {
                // The command is built only after the new EcrType has been saved.
                config.SetSetting("Devices/Device[@ID=\"1\"]/@EcrType", ecrType);
                config.SaveConfiguration();
                SybedorCommand command = new SybedorCommand("1");
                foreach (KeyValuePair<string, string> page in pages)
                {
                    // For EcrType 0 and the PLU page this reads default_data/0_plu.csv.
                    string file = Path.Combine(StandIns.Dist, "default_data", ecrType + "_" + page.Key + ".csv");
                    foreach (string row in File.ReadAllLines(file, command.SybedorEncoding))
                    {
                        // CsvData turns the row into the Data string that CheckData takes.
                        CsvData item = new CsvData();
                        item.CsvRow = row;
                        command.CheckData(page.Value, item.Data);
                    }
                }
                int headerLines = File.ReadAllLines(Path.Combine(StandIns.Dist, "default_data", ecrType + "_header.csv")).Length;
                // An old device type ships 6 header lines and a newer one 11.
                Assert.Equal(config.GetBoolean("Settings/DeviceTypes/DeviceType[@ID=\"" + ecrType + "\"]/@OldType", true) ? 6 : 11, headerLines);
            }
        }

        [Fact]
        public void EcrInfoReadsTheFieldsAtTheirPositions()
        {
            SybedorCommand command = new SybedorCommand("1");
            using (SybedorProvider ecr = new SybedorProvider("1"))
            {
                ecr.Mode = CommunicationMode.FMandRAM256KB;
                string[] info = ecr.ReadItemData("Read13", 1).Split(';');
                // The position comes from the command's field layout: VatValueA is at index 8,
                // after the first eight fields.
                int vatCount = command.GetDataPosition("Read13", "VatValueA");
                Assert.Equal(8, vatCount);
                Assert.Equal(new[] { "1", "1", "1", "0" }, new[] { info[0], info[1], info[2], info[3] });
                Assert.Equal("21.00", info[vatCount]);
                Assert.Equal("1025", info[command.GetDataPosition("Read13", "NumberOfNextReceipt")]);
                Assert.Equal("SK2010", info[command.GetDataPosition("Read13", "VersionNumber")]);
                Assert.Equal("3000", info[command.GetDataPosition("Read13", "MaximalCountOfPlus")]);
                Assert.Equal("CZ12345678", ecr.ReadItemData("Read18", 1));
            }
        }

        [Fact]
        public void DeviceSearchFindsTheEcrOnItsPortWithItsType()
        {
            Assert.Contains("/dev/ttyUSB0", SerialPort.GetPortNames());
            Configuration config = new Configuration("Communic.cfg");
            // The device is opened with type 0, yet its version field must match type 1's Version
            // list and not type 0's, so the search finds the type from the version.
            using (SybedorProvider found = new SybedorProvider("1", "0", "/dev/ttyUSB0", 38400))
            {
                found.Mode = CommunicationMode.Online;
                Assert.True(found.TestDevice());
                string[] version = found.ReadItemData("Read13", 1).Split(';');
                Assert.True(version.Length >= 25);
                Assert.Contains(version[24], config.GetSetting("DeviceTypes/DeviceType[@ID=\"1\"]/@Version"));
                Assert.DoesNotContain(version[24], config.GetSetting("DeviceTypes/DeviceType[@ID=\"0\"]/@Version"));
            }
            // The same port with device ID 2 fails the test.
            using (SybedorProvider missing = new SybedorProvider("2", "0", "/dev/ttyUSB0", 38400))
            {
                missing.Mode = CommunicationMode.Online;
                Assert.False(missing.TestDevice());
            }
        }
    }
}

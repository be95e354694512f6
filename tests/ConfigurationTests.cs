/*
 * Checks that Configuration edits reach Communic.cfg by saving or merging and then building a
 * fresh Configuration from the same file name, so every assertion reads what was written to disk
 * rather than the in-memory copy. Tests build their objects in order: edit, save or merge, reload.
 */
using System.IO;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Sybedor.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so NewFolder runs once per test before its
        /// body.
        /// </summary>
        private readonly string Folder = StandIns.NewFolder();

        [Fact]
        public void ChangesThatSettingsOkMakesAreReadBackFromAFreshLoad()
        {
            Configuration config = new Configuration("Communic.cfg");
            // The clone copies the first Device with its attributes and child elements under ID 2,
            // which is why the reloaded BaudRate of 38400 is present although no test sets it.
            config.CloneConfigNode("Settings/Devices/Device[1]", "2");
            config.SetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber", "7");
            config.SetSetting("Devices/Device[@ID=\"2\"]/SerialPort/@Name", "/dev/ttyUSB1");
            config.SetSetting("Devices/@ActiveDeviceID", "2");
            config.SetSetting("Server/@TriggerFilter", "*.bat");
            config.SetSetting("Server/@ID", "A");
            // The original is removed only after the clone, so exactly one Device remains, as the
            // count after reloading checks.
            config.RemoveConfigNode("Settings/Devices/Device[@ID=\"1\"]");
            config.SaveConfiguration();

            // A second instance on the same name reads the saved file, not the first instance's
            // document.
            Configuration saved = new Configuration("Communic.cfg");
            Assert.Equal(1, saved.GetCount("Settings/Devices/Device"));
            Assert.Equal("7", saved.GetSetting("Devices/Device[@ID=\"2\"]/@EcrNumber"));
            Assert.Equal("/dev/ttyUSB1", saved.GetSetting("Devices/Device[@ID=\"2\"]/SerialPort/@Name"));
            Assert.Equal("38400", saved.GetSetting("Devices/Device[@ID=\"2\"]/SerialPort/@BaudRate"));
            Assert.Equal("2", saved.GetSetting("Devices/@ActiveDeviceID"));
            Assert.Equal("*.bat", saved.GetSetting("Server/@TriggerFilter"));
            Assert.Equal("A", saved.GetSetting("Server/@ID"));
        }

        [Fact]
        public void MissingSettingIsEmptyWhenOptionalElseAnError()
        {
            Configuration config = new Configuration("Communic.cfg");
            // With the optional flag a missing attribute yields an empty string instead of an
            // exception.
            Assert.Equal("", config.GetSetting("Server/@Missing", true));
            // An optional boolean over a missing node reads as false; device type 0 has OldType
            // true.
            Assert.False(config.GetBoolean("DeviceTypes/DeviceType[@ID=\"9\"]/@OldType", true));
            Assert.True(config.GetBoolean("Settings/DeviceTypes/DeviceType[@ID=\"0\"]/@OldType", true));
            // Without the flag, a missing setting and a non-numeric value read as an integer both
            // throw ApplicationException carrying ErrorCode 11 in Data.
            Assert.Equal("11", Assert.Throws<System.ApplicationException>(() => config.GetSetting("Server/@Missing")).Data["ErrorCode"]);
            Assert.Equal("11", Assert.Throws<System.ApplicationException>(() => config.GetSettingInt("Devices/Device[1]/@Name")).Data["ErrorCode"]);
        }

        [Fact]
        public void MergeAddsTheSectionsAndAttributesAnOlderFileLacks()
        {
            // The file holds only a Server and a Logging section, so everything else must come
            // from the merge.
            File.WriteAllText("Communic.cfg", "<Settings><Server TriggerDirectory=\"/srv\" /><Logging Enabled=\"true\" /></Settings>");
            new Configuration("Communic.cfg").MergeConfiguration();

            Configuration merged = new Configuration("Communic.cfg");
            // Values already in the file survive the merge; absent ones get their defaults, such
            // as the *.trg filter, the LoadCommands order and two device types.
            Assert.Equal("/srv", merged.GetSetting("Server/@TriggerDirectory"));
            Assert.Equal("*.trg", merged.GetSetting("Server/@TriggerFilter"));
            Assert.Equal("true", merged.GetSetting("Logging/@Enabled"));
            Assert.Equal("Read0,Read2,Read6,Read4,Read1,Read5,Read15,Read12,Read10,Read3", merged.GetSetting("BatchActions/@LoadCommands"));
            Assert.Equal(2, merged.GetCount("Settings/DeviceTypes/DeviceType"));
        }
    }
}

/*
 * Checks SybedorCommand's validation of item data fields and which commands each device type
 * enables. Each test instance gets a new folder from StandIns.NewFolder. The EcrType change
 * written to Communic.cfg therefore reaches no other test.
 */
using System;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Sybedor.Tests
{
    public class SybedorCommandTests
    {
        private readonly string Folder = StandIns.NewFolder();

        [Theory]
        [InlineData("Rohlík;1;2.50;1", null, "has 4 fields")]
        [InlineData("Rohlík;x;2.50;1;", 1, "Group: 'x' is not a whole number.")]
        [InlineData("Rohlík;1.5;2.50;1;", 1, "Group: '1.5' is not a whole number.")]
        [InlineData("Rohlík;1;2,50;1;", 2, "Price: '2,50' is not a number.")]
        [InlineData("Rohlík;1;2.505;1;", 2, "Price: '2.505' has more than 2 decimal places.")]
        [InlineData("Rohlík;1;2.50;9;", 3, "VAT: '9' is out of the range 1 to 8.")]
        [InlineData("Rohlík;0;2.50;1;", 1, "Group: '0' is out of the range 1 to 99.")]
        [InlineData("Rohlík;1;2.50;1;85900000000111", 4, "Barcode: the value is longer than 13 characters.")]
        public void CheckDataNamesTheBadField(string data, object badField, string message)
        {
            SybedorCommand command = new SybedorCommand("1");
            // A valid row is checked first, so the failure that follows comes from the one changed
            // field.
            command.CheckData("Read0", "Rohlík;1;2.50;1;8590000000011");

            ApplicationException error = Assert.Throws<ApplicationException>(() => command.CheckData("Read0", data));
            Assert.Contains(message, error.Message);
            // InfoData holds the zero-based index of the bad field, so Group is 1 and Barcode is
            // 4. It is null when the field count itself is wrong.
            Assert.Equal(badField, error.Data["InfoData"]);
            Assert.Equal("24", error.Data["ErrorCode"]);
        }

        [Fact]
        public void DeviceTypeEnablesItsCommands()
        {
            SybedorCommand newType = new SybedorCommand("1");
            Assert.True(newType.CommandEnabled("Journal2010"));
            Assert.True(newType.CommandEnabled("LogoN"));
            Assert.False(newType.CommandEnabled("NoSuchCommand"));

            Configuration config = new Configuration("Communic.cfg");
            // With EcrType 0, Journal2010 and LogoN are disabled while Read0 stays enabled.
            config.SetSetting("Devices/Device[@ID=\"1\"]/@EcrType", "0");
            config.SaveConfiguration();
            SybedorCommand oldType = new SybedorCommand("1");
            Assert.False(oldType.CommandEnabled("Journal2010"));
            Assert.False(oldType.CommandEnabled("LogoN"));
            Assert.True(oldType.CommandEnabled("Read0"));

            Assert.Equal("12", Assert.Throws<ApplicationException>(() => new SybedorCommand("9")).Data["ErrorCode"]);
        }
    }
}

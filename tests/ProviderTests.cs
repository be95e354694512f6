using System;
using System.Diagnostics;
using System.IO;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Sybedor.Tests
{
    public class ProviderTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly SybedorProvider Ecr;

        public ProviderTests(StandIns standIns)
        {
            // The current directory is set again before each provider is built because
            // StandIns.NewFolder in other test classes also moves it. Relative names such as
            // Communic.cfg and logs/ then resolve to this fixture's folder.
            Environment.CurrentDirectory = standIns.Folder;
            Ecr = new SybedorProvider("1");
        }

        public void Dispose()
        {
            Ecr.Dispose();
        }

        [Fact]
        public void ReadsARangeAndEndsPastTheLastItem()
        {
            Ecr.Mode = CommunicationMode.DirectID;
            Assert.Equal("Rohlík;1;2.50;1;8590000000011", Ecr.ReadItemData("Read0", 1));
            Assert.Equal("Chléb;1;32.90;1;8590000000028", Ecr.ReadItemData("Read0", 2));
            // Index 3000 still answers, with an empty name and a zero price, so an unused slot is
            // not an error. Only 3001, one past it, ends the range, with an exception whose
            // Data["Cause"] is EndCode.
            Assert.Equal(";1;0.00;1;", Ecr.ReadItemData("Read0", 3000));

            ApplicationException end = Assert.Throws<ApplicationException>(() => Ecr.ReadItemData("Read0", 3001));
            Assert.Equal("EndCode", end.Data["Cause"]);
        }

        [Fact]
        public void TReadSkipsTheGapsAndDeleteClearsTheReport()
        {
            CsvData item = Ecr.TReadItem("TRead0", 2);
            Assert.Equal("3;Mléko;4;79.60", item.CsvRow);
            Assert.Equal(12, Ecr.TReadItem("TRead0", 6).ItemIndex);
            Assert.Equal(0, Ecr.TReadItem("TRead0", 13).ItemIndex);

            Assert.True(Ecr.DeleteItem("Delete1", 1));
            // Items 3 and 12 existed before Delete1, yet a read from index 1 now finds none, so
            // the whole report was cleared.
            Assert.Equal(0, Ecr.TReadItem("TRead0", 1).ItemIndex);
        }

        [Fact]
        public void WrittenItemIsReadBackAndAnItemPastTheCapacityIsNotTaken()
        {
            Assert.True(Ecr.WriteItem("Write2", 4, "Jana;4444;0"));
            Assert.Equal("Jana;4444;0", Ecr.ReadItemData("Read2", 4));
            Assert.False(Ecr.WriteItem("Write2", 31, "Karel;;0"));
        }

        [Fact]
        public void TestGivesTheSerialNumber()
        {
            Assert.True(Ecr.TestDevice());
            Assert.Equal("SK2010-000123", Ecr.DeviceSerialNumber);
            Assert.Equal("Read0", Ecr.GetCommandID("ReadPLU"));
            Assert.Equal("13", Assert.Throws<ApplicationException>(() => Ecr.GetCommandID("Foo")).Data["ErrorCode"]);
        }

        [Fact]
        public void WrongEcrNumberEndsInAnErrorCodeAfterTheRetries()
        {
            using (SybedorProvider other = new SybedorProvider("5", "1", "/dev/ttyUSB0", 38400))
            {
                Stopwatch time = Stopwatch.StartNew();
                ApplicationException error = Assert.Throws<ApplicationException>(() => other.ReadItemData("Read0", 1));
                Assert.Equal("21", error.Data["ErrorCode"]);
                Assert.Equal("Timeout", error.Data["Cause"]);
                // Each of the three attempts waits 500 ms, so the failure takes at least 1500 ms.
                // TestDevice reports the same failure as false.
                Assert.True(time.ElapsedMilliseconds >= 3 * 500, "three attempts of 500 ms");
                Assert.False(other.TestDevice());
            }
            using (SybedorProvider nowhere = new SybedorProvider("1", "1", "/dev/ttyNONE", 38400))
            {
                Assert.Equal("20", Assert.Throws<ApplicationException>(() => nowhere.ReadItemData("Read0", 1)).Data["ErrorCode"]);
            }
        }

        [Fact]
        public void OnlineCommandsNeedTheOnlineModeWhichTheLastOneEnds()
        {
            Ecr.Mode = CommunicationMode.Online;
            Assert.Equal("23", Assert.Throws<ApplicationException>(() => Ecr.OnlineWriteCommand("Read0", "1", false)).Data["ErrorCode"]);

            Ecr.StartOnline();
            Assert.True(Ecr.OnlineWriteCommand("Write0", "9,Čaj;3;25.00;1;", false));
            // True as the last argument marks this as the final online command. It still succeeds
            // and fills OnlineResponseData, but it ends online mode, so the repeated call throws.
            Assert.True(Ecr.OnlineWriteCommand("Read0", "9", true));
            Assert.Equal("Čaj;3;25.00;1;", Ecr.OnlineResponseData);
            Assert.Throws<ApplicationException>(() => Ecr.OnlineWriteCommand("Read0", "9", true));
        }

        [Fact]
        public void LogoIsTakenOnlyAsABitmap()
        {
            byte[] bitmap = new byte[600];
            bitmap[0] = (byte)'B';
            bitmap[1] = (byte)'M';
            Ecr.Mode = CommunicationMode.Tcp;
            // Only the first two bytes, BM, are set, and with them both calls accept the data.
            // Without them LoadLogoN returns false while LoadLogo throws with ErrorCode 41.
            Ecr.LoadLogo(bitmap);
            Assert.True(Ecr.LoadLogoN(bitmap));

            byte[] picture = new byte[100];
            Assert.False(Ecr.LoadLogoN(picture));
            Assert.Equal("41", Assert.Throws<ApplicationException>(() => Ecr.LoadLogo(picture)).Data["ErrorCode"]);
        }

        [Fact]
        public void LoggingWritesTheFramesToTheLogFolder()
        {
            Configuration config = new Configuration("Communic.cfg");
            config.SetSetting("Logging/@Enabled", "true");
            config.SetSetting("Logging/@FileNameDateExtended", "false");
            config.SaveConfiguration();
            try
            {
                using (SybedorProvider logged = new SybedorProvider("1"))
                {
                    logged.ReadItemData("Read17", 1);
                }
                string log = File.ReadAllText(Path.Combine("logs", "communication.log"));
                Assert.Contains("> .01R17F0000010000", log);
                Assert.Contains("< .01R17A00000100081234567", log);
            }
            finally
            {
                // Reset in finally because the other tests of this class share this folder's
                // Communic.cfg.
                config.SetSetting("Logging/@Enabled", "false");
                config.SaveConfiguration();
            }
        }
    }
}

/*
 * Checks SybedorProvider's journal reads in several communication modes, the JournalParser and
 * CRC32 helpers that turn raw CZ records into text, the layout of the archive written by the
 * reader calls, and JournalSynchronization's joining of per-device files. Journal data arrives in
 * parts: LoadJournal is called until it returns an empty string. SybedorCommand supplies the
 * encoding that turns returned strings into bytes, which matters because lengths reported by the
 * device are compared with encoded byte counts, not character counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Belrovik.Sybedor.Communication;
using Xunit;

namespace Sybedor.Tests
{
    public class JournalTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// Built after the working directory moves to the fixture folder, where the relative
        /// journal folder and the reader archive are also created.
        /// </summary>
        private readonly SybedorCommand Command;

        public JournalTests(StandIns standIns)
        {
            Environment.CurrentDirectory = standIns.Folder;
            Command = new SybedorCommand("1");
        }

        private static string LoadAll(SybedorProvider provider)
        {
            StringBuilder journal = new StringBuilder();
            // An empty part marks the end; each earlier part is appended in order.
            for (string part = provider.LoadJournal(); part.Length > 0; part = provider.LoadJournal())
            {
                journal.Append(part);
            }
            return journal.ToString();
        }

        [Fact]
        public void ElectronicJournalAndFiscalMemoryFollowTheMode()
        {
            using (SybedorProvider provider = new SybedorProvider("1"))
            {
                provider.Mode = CommunicationMode.Tcp;
                string journal = LoadAll(provider);
                Assert.StartsWith("Potraviny Novák\nNáměstí 1", journal);
                Assert.EndsWith("Účtenka 1025   10.12.26 14:25\n", journal);
                Assert.True(journal.Length > 200, "the journal comes in several parts");
            }
            using (SybedorProvider provider = new SybedorProvider("1"))
            {
                provider.Mode = CommunicationMode.Text;
                // Text mode returns the fiscal memory, checked as 48 encoded bytes and a fixed
                // four-byte start.
                byte[] memory = Command.SybedorEncoding.GetBytes(LoadAll(provider));
                Assert.Equal(48, memory.Length);
                Assert.Equal(new byte[] { 0x46, 0x4D, 0x00, 0x01 }, new List<byte>(memory).GetRange(0, 4).ToArray());
            }
        }

        [Fact]
        public void CZRecordsAreParsedIntoTextAndDeletedOnTheEcr()
        {
            StringBuilder raw = new StringBuilder();
            using (SybedorProvider provider = new SybedorProvider("1"))
            {
                provider.Mode = CommunicationMode.Remote;
                // Records are numbered from 1; an empty record ends the loop, and each record is
                // joined with CRLF.
                for (int index = 1; ; index++)
                {
                    string record = provider.LoadJournalCZ(index);
                    if (record.Length == 0)
                    {
                        break;
                    }
                    raw.Append(record + "\r\n");
                }
                // Index -1 with empty data deletes all CZ records, after which record 1 reads
                // empty.
                Assert.True(provider.WriteItem("DeleteJournalCZ", -1, ""));
                Assert.Equal("", provider.LoadJournalCZ(1));
            }

            string text = new JournalParser().Parse(raw.ToString(), Command);
            Assert.StartsWith("Receipt: Number 1024, Operator 1, Time 1412, Date 261210\r\nSale: Article Rohlík, Quantity 20, Price 2.50, VAT 1\r\n", text);
            Assert.EndsWith("Daily report: Z report 56, Turnover 7210.50, Date 261210\r\n", text);
            // The parser ignores line breaks: the same records without CRLF give identical text.
            Assert.Equal(text, new JournalParser().Parse(raw.ToString().Replace("\r\n", ""), Command));
            // Input that is not a record comes back unchanged as one CRLF-terminated line.
            Assert.Equal("free text\r\n", new JournalParser().Parse("free text", Command));
            Assert.Equal("1301\r\n", new JournalParser().Parse("1301", Command));
        }

        [Fact]
        public void Journal2010IsDeletedOnlyWithTheLengthThatWasRead()
        {
            using (SybedorProvider provider = new SybedorProvider("1"))
            {
                provider.Mode = CommunicationMode.Default;
                // Initialization comes before reading, and again after the delete, before the
                // empty read.
                provider.InitializeJournal2010();
                string journal = LoadAll(provider);
                Assert.StartsWith("<<<BONBEGIN>>>Potraviny Novák\n", journal);
                // Decoded, receipts are separated by a line of 40 dashes.
                Assert.Contains("\n" + new string('-', 40) + "\nPotraviny Novák\n", Command.DecodeData(journal));

                // The last status field is the journal length in hex, so a value of 1F4 gives 500.
                string[] status = provider.ReadItemData("DeleteJournal2010Read13", 1).Split(';');
                long length = Int64.Parse(status[status.Length - 1], System.Globalization.NumberStyles.HexNumber);
                Assert.Equal(Command.SybedorEncoding.GetByteCount(journal), length);

                // A delete with one byte less than was read is refused; only the exact length
                // succeeds.
                Assert.False(provider.WriteItem("DeleteJournal2010", -1, (length - 1).ToString()));
                Assert.True(provider.WriteItem("DeleteJournal2010", -1, length.ToString()));
                provider.InitializeJournal2010();
                Assert.Equal("", provider.LoadJournal());
            }
        }

        [Fact]
        public void ReaderStatementsAreArchivedInTheLayoutThatTheJournalPageReads()
        {
            string archive = Path.Combine(Environment.CurrentDirectory, "reader.dra");
            using (SybedorProvider reader = new SybedorProvider("1", "1", "/dev/ttyUSB1", 38400))
            {
                string[] info = reader.SybedorReaderInfo().Split(';');
                // The first two info fields are 2 and 2147483648; the third must lie between 100
                // and 1000 below that.
                Assert.Equal(new string[] { "2", "2147483648" }, new string[] { info[0], info[1] });
                Assert.InRange(long.Parse(info[2]), 2147483648 - 1000, 2147483648 - 100);
                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                reader.SybedorReaderRead(1, new DateTime(2026, 12, 10), archive, worker);
            }

            // The archive is split on the SYBEDOR marker; one statement is expected.
            string[] statements = File.ReadAllText(archive, Command.SybedorEncoding).Split(new string[] { "SYBEDOR" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Single(statements);
            // Each statement holds items separated by "65;" before the BONBEGIN marker and
            // readable text after it.
            int endOfData = statements[0].IndexOf("<<<BONBEGIN>>>");
            string[] items = statements[0].Remove(endOfData).Split(new string[] { "65;" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, items.Length);

            // Index 1 reads the header from the raw item; index 2 gives the same header from the
            // item prefixed with "2;", and index 3 on other input gives "".
            string header = Command.GetData("SybedorReaderJournalCZ", 1, Command.SybedorEncoding.GetBytes(items[0]));
            Assert.StartsWith("13", header);
            Assert.Equal("261210", Encoding.ASCII.GetString(HexBytes(header.Substring(header.Length - 12))));
            Assert.Equal(header, Command.GetData("SybedorReaderJournalCZ", 2, Command.SybedorEncoding.GetBytes("2;" + items[0])));
            Assert.Equal("", Command.GetData("SybedorReaderJournalCZ", 3, Command.SybedorEncoding.GetBytes("x")));
            Assert.StartsWith("Potraviny Novák\nRohlík", statements[0].Substring(endOfData + "<<<BONBEGIN>>>".Length));
        }

        private static byte[] HexBytes(string hex)
        {
            // Two hex digits make each byte, so "3236" gives two bytes; an odd final digit is
            // dropped.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        [Fact]
        public void CRC32OfTheCZRecords()
        {
            CRC32 crc = new CRC32();
            // CBF43926 is the standard CRC-32 check value for the ASCII digits 1 to 9.
            Assert.Equal("CBF43926", crc.CalculateCRC32(Encoding.ASCII.GetBytes("123456789")));

            string[] journal = new string[] { "1312313032343B313B313431323B323631323130", "Pivo 6 x 29.00", "1505313B323B33" };
            // The plain-text line is dropped; the two hex records come back as semicolon-separated
            // fields joined by CRLF, with none at the end.
            string records = crc.SelectJournalData(journal, Command);
            Assert.Equal("13;1024;1;1412;261210\r\n15;1;2;3", records);
        }

        [Fact]
        public void SynchronizationJoinsTheJournalsOfADeviceInOrderAndOnce()
        {
            string device = Directory.CreateDirectory(Path.Combine("journal", "r261210")).FullName;
            File.WriteAllText(Path.Combine(device, "20261210.10"), "third\n", Command.SybedorEncoding);
            File.WriteAllText(Path.Combine(device, "20261210.2"), "second\n", Command.SybedorEncoding);
            File.WriteAllText(Path.Combine(device, "20261209.5"), "first\n", Command.SybedorEncoding);
            File.WriteAllText(Path.Combine(device, "20261210.3"), "second\n", Command.SybedorEncoding);
            File.WriteAllText(Path.Combine(device, "journal.tmp"), "not loaded\n", Command.SybedorEncoding);

            // Files are joined by their base name and then by numeric extension, so .2 and .3
            // precede .10, which sorts first as text; the two files holding the same text
            // contribute it once, and journal.tmp is ignored.
            new JournalSynchronization().Synchronize(device, Command);
            Assert.Equal("first\nsecond\nthird\n", File.ReadAllText(Path.Combine(device, "journal.elt"), Command.SybedorEncoding));
        }
    }
}

/*
 * Runs the Datecsb executable with its command-line switches and checks two results of each run:
 * the lines it appends to the device's daily error log, each an error code, a backslash and the
 * echoed command, and the files it writes into the test folder. The fixture installs the program
 * once per class, so all tests share one folder and log, and the helper returns only the lines a
 * single run added. With -m2 the read data follows a second backslash in the result line, and -b
 * takes the commands from a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Sybedor.Tests
{
    /// <summary>
    /// The bundled Datecsb, run as a process in a folder of its own against the ECR stand-in.
    /// </summary>
    public class DatecsbTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// Shared with every test in the class through the fixture.
        /// </summary>
        private readonly string Folder;

        public DatecsbTests(StandIns standIns)
        {
            Folder = standIns.Folder;
            standIns.Install("Datecsb.exe", "Localization.en.xml");
        }

        /// <summary>
        /// Runs Datecsb; the result lines it adds to logs/DeviceID+yyMMdd.err.
        /// </summary>
        private string[] Datecsb(string arguments, string deviceID = "1")
        {
            // Log name is the device ID and today's date as yyMMdd; a run that crosses midnight
            // writes to a file this path does not name.
            string log = Path.Combine(Folder, "logs", deviceID + DateTime.Now.ToString("yyMMdd") + ".err");
            // Counts existing lines so earlier runs are skipped; 0 when the log does not exist
            // yet.
            int before = (File.Exists(log) ? File.ReadAllLines(log).Length : 0);
            // Waits up to 60000 for the process before the log is read.
            StandIns.Run(Path.Combine(Folder, "Datecsb.exe"), arguments, Folder, 60000);
            // If a run created no log, this throws FileNotFoundException and fails the test.
            List<string> lines = new List<string>(File.ReadAllLines(log));
            // Blank lines are dropped, so a run that logs nothing returns an empty array.
            return lines.GetRange(before, lines.Count - before).FindAll(line => line.Length > 0).ToArray();
        }

        private string Output(string file)
        {
            return File.ReadAllText(Path.Combine(Folder, file));
        }

        [Fact]
        public void TestAndReadsOfAnIndexARangeAllAndTRead()
        {
            // Test echoes the command followed by the device's identification.
            Assert.Equal(new[] { @"00\Test,SK2010-000123" }, Datecsb("-d1 -e -cTest"));
            Assert.Equal(new[] { @"00\Read0,2,one.csv" }, Datecsb("-d1 -e -cRead0,2,one.csv"));
            Assert.Equal("2;Chléb;1;32.90;1;8590000000028\n", Output("one.csv").Replace("\r", ""));
            // A range includes both ends: 4-5 gives two rows.
            Datecsb("-d1 -e -cRead0,4-5,range.csv");
            Assert.Equal("4;Máslo;2;54.90;1;\n5;Pivo;3;29.00;2;8590000000059\n", Output("range.csv").Replace("\r", ""));
            // Index 0 means all items; the file is expected to hold 30 lines.
            Assert.Equal(new[] { @"00\Read2,0,all.csv" }, Datecsb("-d1 -e -cRead2,0,all.csv"));
            Assert.Equal(30, File.ReadAllLines(Path.Combine(Folder, "all.csv")).Length);
            Datecsb("-d1 -e -cTRead0,2,report.csv");
            Assert.Equal("3;Mléko;4;79.60\n5;Pivo;6;174.00\n12;Káva;2;70.00\n", Output("report.csv").Replace("\r", ""));
        }

        [Fact]
        public void WritesOneItemAndAFileThenDeletes()
        {
            Assert.Equal(new[] { @"00\Write2,5,Jana;5555;0" }, Datecsb("-d1 -e -cWrite2,5,Jana;5555;0"));
            // The blank line between records is skipped: three records are written and read back.
            File.WriteAllText(Path.Combine(Folder, "operators.csv"), "6;Karel;6666;0\r\n\r\n7;Eva;7777;1\r\n");
            Assert.Equal(new[] { @"00\Write2,operators.csv" }, Datecsb("-d1 -e -cWrite2,operators.csv"));
            Datecsb("-d1 -e -cRead2,5-7,written.csv");
            Assert.Equal("5;Jana;5555;0\n6;Karel;6666;0\n7;Eva;7777;1\n", Output("written.csv").Replace("\r", ""));
            // A record with an empty field is refused with code 41 and a missing input file gives
            // 01.
            Assert.Equal(new[] { @"41\Write2,31,Petr;;0" }, Datecsb("-d1 -e -cWrite2,31,Petr;;0"));
            Assert.Equal(new[] { @"01\Write2,missing.csv" }, Datecsb("-d1 -e -cWrite2,missing.csv"));

            // After the delete, the report for that index writes no file at all.
            Assert.Equal(new[] { @"00\Delete1,1" }, Datecsb("-d1 -e -cDelete1,1"));
            Datecsb("-d1 -e -cTRead0,1,deleted.csv");
            Assert.False(File.Exists(Path.Combine(Folder, "deleted.csv")));
        }

        [Fact]
        public void LogosFromAFile()
        {
            // A 300-byte file that starts with BM is accepted for both logo commands; the
            // four-byte file without it is refused with 41.
            byte[] bitmap = new byte[300];
            bitmap[0] = (byte)'B';
            bitmap[1] = (byte)'M';
            File.WriteAllBytes(Path.Combine(Folder, "logo.bmp"), bitmap);
            File.WriteAllBytes(Path.Combine(Folder, "logo.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Assert.Equal(new[] { @"00\Logo,logo.bmp" }, Datecsb("-d1 -e -cLogo,logo.bmp"));
            Assert.Equal(new[] { @"00\LogoN,logo.bmp" }, Datecsb("-d1 -e -cLogoN,logo.bmp"));
            Assert.Equal(new[] { @"41\Logo,logo.png" }, Datecsb("-d1 -e -cLogo,logo.png"));
            Assert.Equal(new[] { @"41\LogoN,logo.png" }, Datecsb("-d1 -e -cLogoN,logo.png"));
        }

        [Fact]
        public void JournalsToAFileWithAndWithoutDeleteAndParsed()
        {
            Assert.Equal(new[] { @"00\Journal,journal.txt" }, Datecsb("-d1 -e -cJournal,journal.txt"));
            Assert.StartsWith("Potraviny Novák\n", Output("journal.txt"));

            // Without y the journal stays on the device, so the next read returns the same
            // content; after the read with y the following read creates no file.
            Datecsb("-d1 -e -cJournalCZ,kept.els");
            Assert.Equal(new[] { @"00\JournalCZ,cz.els,y" }, Datecsb("-d1 -e -cJournalCZ,cz.els,y"));
            Assert.Equal(Output("kept.els"), Output("cz.els"));
            Datecsb("-d1 -e -cJournalCZ,empty.els");
            Assert.False(File.Exists(Path.Combine(Folder, "empty.els")));

            // Parsing cz.els writes the text to cz.elt beside it; a missing input gives 01.
            Assert.Equal(new[] { @"00\JournalParse,cz.els" }, Datecsb("-d1 -e -cJournalParse,cz.els"));
            Assert.Contains("Sale: Article Pivo, Quantity 6, Price 29.00, VAT 2\r\n", Output("cz.elt"));
            Assert.Equal(new[] { @"01\JournalParse,none.els" }, Datecsb("-d1 -e -cJournalParse,none.els"));
        }

        [Fact]
        public void OnlineCommandsAndABatchFile()
        {
            Assert.Equal(new[] { @"00\Write0,9,Čaj;3;25.00;1;\Čaj;3;25.00;1;" }, Datecsb("-d1 -e -m2 -cWrite0,9,Čaj;3;25.00;1;"));
            Assert.Equal(new[] { @"00\Read0,9\Čaj;3;25.00;1;" }, Datecsb("-d1 -e -m2 -cRead0,9"));

            // Comment and blank lines are skipped; the failing Read0,x ends the batch, so Test
            // logs no line, while both good reads append to the same batch.csv.
            File.WriteAllText(Path.Combine(Folder, "batch.txt"), "# PLUs\r\nRead0,1,batch.csv\r\n\r\nRead0,9,batch.csv\r\nRead0,x\r\nTest\r\n");
            Assert.Equal(new[] { @"00\Read0,1,batch.csv", @"00\Read0,9,batch.csv", @"32\Read0,x" }, Datecsb("-d1 -e -bbatch.txt"));
            Assert.Equal("1;Rohlík;1;2.50;1;8590000000011\n9;Čaj;3;25.00;1;\n", Output("batch.csv").Replace("\r", ""));

            File.WriteAllText(Path.Combine(Folder, "online.txt"), "Read0,1\r\nRead0,2\r\n");
            // The same commands in online mode log the data of each read, with or without comment
            // and trailing blank lines.
            Assert.Equal(new[] { @"00\Read0,1\Rohlík;1;2.50;1;8590000000011", @"00\Read0,2\Chléb;1;32.90;1;8590000000028" }, Datecsb("-d1 -e -m2 -bonline.txt"));
            File.WriteAllText(Path.Combine(Folder, "online.txt"), "# online\r\nRead0,1\r\nRead0,2\r\n\r\n");
            Assert.Equal(new[] { @"00\Read0,1\Rohlík;1;2.50;1;8590000000011", @"00\Read0,2\Chléb;1;32.90;1;8590000000028" }, Datecsb("-d1 -e -m2 -bonline.txt"));
            // Dispose logs no result line.
            Assert.Empty(Datecsb("-d1 -e -cDispose"));
        }

        [Fact]
        public void ProgressFilesAndWindowLeaveTheOutputComplete()
        {
            // With -p1, all 40 rows arrive and no progress file ending in 0 remains afterwards.
            Datecsb("-d1 -e -p1 -cRead0,1-40,progress.csv");
            Assert.Equal(40, File.ReadAllLines(Path.Combine(Folder, "progress.csv")).Length);
            Assert.Empty(Directory.GetFiles(Folder, "progress.*0"));

            // Reading all PLUs with -p2 yields 3000 rows.
            Datecsb("-d1 -e -p2 -cRead0,0,window.csv");
            Assert.Equal(3000, File.ReadAllLines(Path.Combine(Folder, "window.csv")).Length);
        }

        [Fact]
        public void WrongInputGivesItsCode()
        {
            // Each malformed input gives its own code; an empty device ID makes the log name only
            // the date.
            Assert.Equal(new[] { @"16\" }, Datecsb("-e -cTest", ""));
            Assert.Equal(new[] { @"14\" }, Datecsb("-d1 -e"));
            Assert.Equal(new[] { @"31\Read0" }, Datecsb("-d1 -e -cRead0"));
            Assert.Equal(new[] { @"32\Read0,a-b" }, Datecsb("-d1 -e -cRead0,a-b"));
            Assert.Equal(new[] { @"15\" }, Datecsb("-d1 -e -bnone.txt"));
            Assert.Equal(new[] { @"13\Foo,1" }, Datecsb("-d1 -e -cFoo,1"));
            Assert.Equal(new[] { @"17\" }, Datecsb("-d1,1 -e -cTest", ""));
            Assert.Equal(new[] { @"12\" }, Datecsb("-d9 -e -cTest", "9"));
            Assert.Equal(new[] { @"21\Read0,1" }, Datecsb("-d5,1,/dev/ttyUSB0,38400 -e -cRead0,1", ""));
        }
    }
}

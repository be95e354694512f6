/*
 * Runs the bundled SybedorServer as a separate process in the fixture folder and drives it only
 * through files. Trigger files go into the folder, and the test checks the logs and CSV results
 * the server leaves. The test first hides Datecsb to see that an error is logged and shown, closes
 * that dialog, then restores it. It then checks that .trg files are run and removed, other files
 * are left, results are appended to a dated .err log, and the server keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Sybedor.Tests
{
    /// <summary>
    /// The bundled SybedorServer, run as a process in a folder of its own with Datecsb beside it.
    /// </summary>
    public class ServerTests : IClassFixture<StandIns>
    {
        private readonly string Folder;

        public ServerTests(StandIns standIns)
        {
            Folder = standIns.Folder;
            standIns.Install("SybedorServer.exe", "Datecsb.exe", "Localization.en.xml");
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times, 100 ms apart, which is about 30 s. The final call checks once
            // more, so a condition met during the last sleep still counts.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void TriggerFileRunsDatecsbAndIsRemoved()
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Folder, "SybedorServer.exe"));
            start.UseShellExecute = false;
            start.WorkingDirectory = Folder;
            using (Process server = Process.Start(start))
            {
                try
                {
                    // A fixed wait gives the server time to start watching the folder, because no
                    // readiness signal is checked.
                    Thread.Sleep(8000);
                    // a batch program that cannot be started: its error is shown, and later triggers still run
                    File.Move(Path.Combine(Folder, "Datecsb.exe"), Path.Combine(Folder, "Datecsb.off"));
                    File.WriteAllText(Path.Combine(Folder, "missing.trg"), "-d1 -e -cTest");
                    Assert.True(WaitFor(() => Directory.GetFiles(Path.Combine(Folder, "logs"), "error_*.log").Length > 0), "no error for the missing program");
                    // Waits for a window named exactly Error and presses Return to close it. Run
                    // fails the test if this takes longer than 10 s.
                    StandIns.Run("xdotool", "search --sync --name ^Error$ windowactivate --sync key Return", Folder, 10000);
                    Thread.Sleep(2000);
                    File.Move(Path.Combine(Folder, "Datecsb.off"), Path.Combine(Folder, "Datecsb.exe"));
                    File.WriteAllText(Path.Combine(Folder, "read.trg"), "-d1 -e -cRead0,1-2,server.csv");
                    File.WriteAllText(Path.Combine(Folder, "ignored.txt"), "-d1 -e -cTest");

                    string log = Path.Combine(Folder, "logs", "1" + DateTime.Now.ToString("yyMMdd") + ".err");
                    Assert.True(WaitFor(() => File.Exists(log)), "Datecsb wrote no result");
                    // The pattern matches any name starting with read.tr, so the check waits until
                    // no such file remains.
                    Assert.True(WaitFor(() => Directory.GetFiles(Folder, "read.tr*").Length == 0), "the trigger stays");
                    Assert.Equal(@"00\Read0,1-2,server.csv", File.ReadAllText(log).Trim());
                    Assert.Equal(2, File.ReadAllLines(Path.Combine(Folder, "server.csv")).Length);
                    Assert.True(File.Exists(Path.Combine(Folder, "ignored.txt")));

                    File.WriteAllText(Path.Combine(Folder, "second.trg"), "-d1 -e -cRead0,3,second.csv");
                    Assert.True(WaitFor(() => Directory.GetFiles(Folder, "second.tr*").Length == 0), "the second trigger stays");
                    Assert.Equal(new[] { @"00\Read0,1-2,server.csv", @"00\Read0,3,second.csv" }, Array.FindAll(File.ReadAllLines(log), line => line.Length > 0));
                    Assert.False(server.HasExited, "the server ended");
                }
                finally
                {
                    // Kill runs in finally so the server process does not outlive a failed
                    // assertion.
                    server.Kill();
                }
            }
        }
    }
}

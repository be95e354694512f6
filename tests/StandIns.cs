using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sybedor.Tests
{
    /// <summary>
    /// The bundled programs (dist/, which run.sh passes in SYBEDOR_DIST) and the stand-ins of the serial line;
    /// each test class that uses it starts with the stand-ins fresh from their data file, in a folder of its own
    /// holding Communic.cfg and CmdMap.xml.
    /// </summary>
    public class StandIns
    {
        /// <summary>
        /// SYBEDOR_DIST must be set. Without it, Path.GetDirectoryName gives null and the
        /// constructor throws.
        /// </summary>
        public static readonly string Dist = Environment.GetEnvironmentVariable("SYBEDOR_DIST");
        public readonly string Folder;

        public StandIns()
        {
            Folder = NewFolder();
            Run("bash", Path.Combine(Path.GetDirectoryName(Dist), "stubs", "standins.sh") + " start", Folder, 30000);
        }

        /// <summary>
        /// Puts these files of dist/ into the folder, with the logs/ folder that dist/ holds.
        /// </summary>
        public void Install(params string[] files)
        {
            foreach (string file in files)
            {
                // Existing copies are overwritten, so installing twice into one folder does not
                // throw.
                File.Copy(Path.Combine(Dist, file), Path.Combine(Folder, file), true);
            }
            Directory.CreateDirectory(Path.Combine(Folder, "logs"));
        }

        /// <summary>
        /// A new current folder with the Communic.cfg and CmdMap.xml of the library.
        /// </summary>
        public static string NewFolder()
        {
            // The folder name uses 32 hex digits with no dashes, so folders never collide between
            // runs.
            string folder = Path.Combine(Path.GetTempPath(), "sybedor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in new string[] { "Communic.cfg", "CmdMap.xml" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
            // The library and the tests open Communic.cfg by a relative path, so the new folder
            // becomes the current one.
            Environment.CurrentDirectory = folder;
            return folder;
        }

        /// <summary>
        /// Runs a program to its end; its standard output.
        /// </summary>
        public static string Run(string program, string arguments, string folder, int timeout)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            start.WorkingDirectory = folder;
            using (Process process = Process.Start(start))
            {
                // Standard input is closed so a program that reads it sees the end instead of
                // waiting.
                process.StandardInput.Close();
                // Output is read before waiting for the exit, so a full pipe cannot stop the
                // program from ending.
                string output = process.StandardOutput.ReadToEndAsync().Result;
                Assert.True(process.WaitForExit(timeout), program + " " + arguments + " did not end");
                return output;
            }
        }
    }
}

/*
 * Entry point: moves the working directory to the executable's folder, then passes the arguments
 * to CommandBatch.
 */
namespace Belrovik.Sybedor.SybedorBatch
{
    using System;
    using System.IO;
    using System.Diagnostics;

    class Program
    {
        static void Main(string[] args)
        {
            // Relative paths then resolve beside the executable, whatever folder the process was
            // launched from.
            Environment.CurrentDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            new CommandBatch(args);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Joins the journal files of a device folder (journal/&lt;device&gt;/yyyyMMdd.N, which the journal 2010
    /// and the D-Reader fill) into the one journal of the device, journal.elt in that folder:
    /// in the order of their date and number, a content that came twice (a statement read again) only once.
    /// </summary>
    public class JournalSynchronization
    {
        public const string JournalFileName = "journal.elt";

        public void Synchronize(string deviceDir, SybedorCommand command)
        {
            List<string> journalFiles = new List<string>();
            foreach (string file in Directory.GetFiles(deviceDir))
            {
                // Only names of eight digits, a dot and a number, as yyyyMMdd.N; journal.elt never
                // matches, so it is never read back in.
                if (Regex.IsMatch(Path.GetFileName(file), "^[0-9]{8}\\.[0-9]+$"))
                {
                    journalFiles.Add(file);
                }
            }
            journalFiles.Sort(delegate(string first, string second)
            {
                // For eight-digit names ordinal order is date order; the numbers compare as
                // integers, so .10 follows .9.
                int dateOrder = string.Compare(Path.GetFileNameWithoutExtension(first), Path.GetFileNameWithoutExtension(second), StringComparison.Ordinal);
                return (dateOrder != 0 ? dateOrder : JournalNumber(first).CompareTo(JournalNumber(second)));
            });

            // A file is skipped only when its whole content equals an earlier one's; the first in
            // order keeps its place.
            HashSet<string> contents = new HashSet<string>();
            StringBuilder journal = new StringBuilder();
            foreach (string file in journalFiles)
            {
                string content = File.ReadAllText(file, command.SybedorEncoding);
                if (contents.Add(content))
                {
                    journal.Append(content);
                }
            }
            // Rebuilt from all files each time; with no journal files it is written empty.
            File.WriteAllText(Path.Combine(deviceDir, JournalFileName), journal.ToString(), command.SybedorEncoding);
        }

        private static int JournalNumber(string file)
        {
            // The pattern allows digits only, but a number beyond the int range makes int.Parse
            // throw.
            return int.Parse(Path.GetExtension(file).TrimStart('.'));
        }
    }
}

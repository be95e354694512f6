using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Turns the CZ records of the journal (in hex: the record type, the length of its fields, its fields
    /// separated by ;) into readable text, with the record types and fields of CmdMap.xml (command JournalCZ).
    /// </summary>
    public class JournalParser
    {
        private const string JournalCommandID = "JournalCZ";

        public string Parse(string rawJournal, SybedorCommand command)
        {
            StringBuilder journal = new StringBuilder();
            // CR and LF both split and empty entries are dropped, so CR LF endings and blank lines
            // give no empty lines.
            foreach (string line in rawJournal.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<string[]> records = DecodeRecords(line, command);
                if (records == null)
                {
                    // A line that is not made of whole records is copied unchanged.
                    journal.Append(line + "\r\n");
                    continue;
                }

                foreach (string[] record in records)
                {
                    List<DataField> dataFields;
                    string recordName = command.GetRecordName(JournalCommandID, record[0], out dataFields);
                    List<string> fields = new List<string>();
                    for (int i = 1; i < record.Length; i++)
                    {
                        // Fields beyond the known data fields get no name, e.g. with two known
                        // fields the third is shown bare.
                        fields.Add((i <= dataFields.Count ? dataFields[i - 1].Name + " " : "") + record[i]);
                    }
                    // Without a record name the type is shown, e.g. "Record 1A: ...".
                    journal.Append((recordName.Length > 0 ? recordName : "Record " + record[0]) + ": " + string.Join(", ", fields.ToArray()) + "\r\n");
                }
            }
            return journal.ToString();
        }

        /// <summary>
        /// Parses a file of CZ records (.els) of the active device into the text file beside it (.elt).
        /// </summary>
        public void ParseFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw SybedorException.Throw("File " + filePath + " does not exist.", "01");
            }
            Configuration config = new Configuration(SybedorCommand.ConfigurationFile);
            SybedorCommand command = new SybedorCommand(config.GetSetting("Devices/@ActiveDeviceID"));
            // Read and written as UTF-8; the .elt beside the file is overwritten.
            File.WriteAllText(Path.ChangeExtension(filePath, "elt"), Parse(File.ReadAllText(filePath, Encoding.UTF8), command), Encoding.UTF8);
        }

        /// <summary>
        /// The CZ records of a line, each its type (two hex digits) and its fields;
        /// null when the line is not made of whole records (a record is its type, the length of its fields, its fields).
        /// </summary>
        internal static List<string[]> DecodeRecords(string line, SybedorCommand command)
        {
            // An empty result means the line holds no CZ records.
            string hex = command.GetData(JournalCommandID, 0, Encoding.ASCII.GetBytes(line));
            if (hex.Length == 0)
            {
                return null;
            }
            // With an odd number of hex digits the last one is ignored.
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }

            List<string[]> records = new List<string[]>();
            // Each record is its type byte, a length byte and that many field bytes, e.g. 01 03 41
            // 3B 42 gives type "01" with fields "A" and "B".
            for (int i = 0; i < bytes.Length; i += 2 + bytes[i + 1])
            {
                // A record cut short anywhere rejects the whole line, so no partial list is
                // returned.
                if (i + 2 > bytes.Length || i + 2 + bytes[i + 1] > bytes.Length)
                {
                    return null;
                }
                List<string> record = new List<string>();
                record.Add(bytes[i].ToString("X2"));
                // Decoded with the device's encoding; a length of zero gives one empty field.
                record.AddRange(command.SybedorEncoding.GetString(bytes, i + 2, bytes[i + 1]).Split(';'));
                records.Add(record.ToArray());
            }
            return records;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// The check sum of a journal: the standard CRC-32 (polynomial EDB88320) of its CZ records.
    /// </summary>
    public class CRC32
    {
        /// <summary>
        /// Built once and shared by all instances; it is indexed by the low byte of the running
        /// value.
        /// </summary>
        private static readonly uint[] Table = CreateTable();

        /// <summary>
        /// The CZ records among the journal lines, as csv rows (type;fields) separated by CR LF.
        /// </summary>
        public string SelectJournalData(string[] journalLines, SybedorCommand command)
        {
            List<string> records = new List<string>();
            foreach (string line in journalLines)
            {
                // Lines that do not decode into whole records give null and add nothing to the
                // checksum.
                foreach (string[] record in JournalParser.DecodeRecords(line, command) ?? new List<string[]>())
                {
                    records.Add(string.Join(";", record));
                }
            }
            // There is no CR LF after the last row; with no records the result is empty.
            return string.Join("\r\n", records.ToArray());
        }

        /// <summary>
        /// The CRC-32 of the bytes in eight hex digits.
        /// </summary>
        public string CalculateCRC32(byte[] data)
        {
            // Starting from all ones and inverting at the end is standard CRC-32, e.g. the ASCII
            // bytes "123456789" give CBF43926.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return (crc ^ 0xFFFFFFFF).ToString("X8");
        }

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    // The reflected polynomial, since the bits are processed lowest first.
                    value = ((value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1);
                }
                table[i] = value;
            }
            return table;
        }
    }
}

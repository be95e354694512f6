/*
 * Holds one table item, an index and its data, and converts it to and from a "index;data" row. The
 * setter of CsvRow parses a row back into both fields and throws error code "32" when the row does
 * not start with a number.
 */
using System;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// One item of an ECR table: its index and its data, as the csv row "index;data".
    /// </summary>
    public class CsvData
    {
        private int itemIndex;
        private string data = "";

        public CsvData()
        {
        }

        public CsvData(int itemIndex, string data)
        {
            this.itemIndex = itemIndex;
            this.data = data;
        }

        public int ItemIndex
        {
            get { return itemIndex; }
            set { itemIndex = value; }
        }

        public string Data
        {
            get { return data; }
            set { data = value; }
        }

        public string CsvRow
        {
            get { return itemIndex.ToString() + ";" + data; }
            set
            {
                // The limit of two parts splits only at the first ;, so "5;a;b" gives index 5 and
                // data "a;b".
                string[] parts = value.Split(new char[] { ';' }, 2);
                if (!int.TryParse(parts[0].Trim(), out itemIndex))
                {
                    throw SybedorException.Throw("Row '" + value + "' does not start with an item index.", "32");
                }
                // A row without ;, such as "5", leaves the data empty.
                data = (parts.Length > 1 ? parts[1] : "");
            }
        }

        public string[] CsvArray
        {
            // Splits at every ;, so index 5 with data "a;b" gives "5", "a" and "b".
            get { return CsvRow.Split(';'); }
        }
    }
}

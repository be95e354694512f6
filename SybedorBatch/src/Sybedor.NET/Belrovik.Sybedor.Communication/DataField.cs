/*
 * Holds one Field element of CmdMap.xml as SybedorCommand.ReadDataFields reads it.
 * SybedorCommand.CheckValue then tests item values against MaxLength, ValueType, Decimals, Minimum
 * and Maximum.
 */
using System;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// A data field of a command in CmdMap.xml, with the rules that SybedorCommand.CheckData enforces.
    /// </summary>
    public class DataField
    {
        private string id;
        private string name;
        private string description;
        private bool readOnly;
        /// <summary>
        /// ReadDataFields sets int or decimal only for the types Int and Decimal. A string field is
        /// checked for its length and nothing else.
        /// </summary>
        private Type valueType = typeof(string);
        private object defaultValue;
        private int maxLength = int.MinValue;

        /// <summary>
        /// An empty string means there is no bound. Otherwise CheckValue parses the bound with the
        /// invariant culture, so it must be written like "1.5".
        /// </summary>
        internal string Minimum = "";
        internal string Maximum = "";
        /// <summary>
        /// A value of -1 means any number of decimal places is allowed.
        /// </summary>
        internal int Decimals = -1;

        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        public Type ValueType
        {
            get { return valueType; }
            set { valueType = value; }
        }

        public object DefaultValue
        {
            get { return defaultValue; }
            set { defaultValue = value; }
        }

        /// <summary>
        /// Maximal length of the value, int.MinValue when there is none.
        /// </summary>
        public int MaxLength
        {
            get { return maxLength; }
            set { maxLength = value; }
        }

        public override string ToString()
        {
            return name;
        }
    }
}

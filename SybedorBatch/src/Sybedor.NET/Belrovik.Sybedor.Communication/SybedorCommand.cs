/*
 * Reads CmdMap.xml once per instance and answers questions about its commands for one ECR number
 * and type. FindCommand looks a command up by ID and GetCommandID also by name. GetCommand joins
 * the two and throws code 13 for an unknown command. ReadDataFields turns the Field elements of a
 * command, or of a journal Record, into DataField lists that CheckData validates. GetData and
 * DecodeData prepare journal items and journal text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// The commands of CmdMap.xml for the type of one device (Communic.cfg, Devices):
    /// which of them the type enables, their data fields and the rules of those fields.
    /// Both files are read from the program's folder, the current directory of the programs.
    /// </summary>
    public class SybedorCommand
    {
        #region Private variables

        /// <summary>
        /// JournalParser and SybedorProvider read the same configuration file through this
        /// constant.
        /// </summary>
        internal const string ConfigurationFile = "Communic.cfg";
        private const string CommandMapFile = "CmdMap.xml";
        private const string BeginOfReceipt = "<<<BONBEGIN>>>";

        /// <summary>
        /// Numbers in item data and in the map use '.' as the decimal point, whatever the culture
        /// of the machine.
        /// </summary>
        private static readonly CultureInfo DataCulture = CultureInfo.InvariantCulture;

        private XmlDocument CommandMap = new XmlDocument();
        private string ecrNumber;
        private string ecrType;
        private Encoding sybedorEncoding;

        #endregion

        #region Constructors

        /// <summary>
        /// Finds the Device element whose ID attribute equals deviceID and throws code 12 when
        /// there is none.
        /// </summary>
        public SybedorCommand(string deviceID)
        {
            Configuration config = new Configuration(ConfigurationFile);
            string devicePath = "Devices/Device[@ID=\"" + deviceID + "\"]";
            if (config.GetCount(devicePath) == 0)
            {
                throw SybedorException.Throw("Device " + deviceID + " is not in the configuration.", "12");
            }
            Initialize(config.GetSetting(devicePath + "/@EcrNumber"), config.GetSetting(devicePath + "/@EcrType"));
        }

        /// <summary>
        /// Takes the ECR number and type directly, without reading Communic.cfg.
        /// </summary>
        internal SybedorCommand(string ecrNumber, string ecrType)
        {
            Initialize(ecrNumber, ecrType);
        }

        private void Initialize(string ecrNumber, string ecrType)
        {
            this.ecrNumber = ecrNumber;
            this.ecrType = ecrType;
            try
            {
                // The relative name is resolved against the current directory.
                CommandMap.Load(CommandMapFile);
            }
            catch (Exception exc)
            {
                throw SybedorException.Throw("Command map " + CommandMapFile + " cannot be read.", exc, "10");
            }
            // The Encoding attribute of the root element decodes and encodes all item data and
            // journal text.
            sybedorEncoding = Encoding.GetEncoding(CommandMap.DocumentElement.GetAttribute("Encoding"));
        }

        #endregion

        #region Properties

        public string EcrNumber
        {
            get { return ecrNumber; }
        }

        public string EcrType
        {
            get { return ecrType; }
        }

        public Encoding SybedorEncoding
        {
            get { return sybedorEncoding; }
        }

        #endregion

        #region Commands

        public bool CommandEnabled(string commandID)
        {
            XmlElement command = FindCommand(commandID);
            // DeviceTypes is a comma list compared exactly, without trimming: "A,B" enables type
            // "B" but "A, B" does not. An unknown command gives false instead of an exception.
            return command != null && Array.IndexOf(command.GetAttribute("DeviceTypes").Split(','), ecrType) >= 0;
        }

        /// <summary>
        /// The ID of the command with this ID or name.
        /// </summary>
        internal string GetCommandID(string commandIDOrName)
        {
            XmlElement command = FindCommand(commandIDOrName);
            if (command == null)
            {
                // Tried only when no command has this ID. The name is trimmed like the ID.
                command = (XmlElement)CommandMap.SelectSingleNode("CmdMap/Command[@Name=\"" + commandIDOrName.Trim() + "\"]");
            }
            if (command == null)
            {
                throw SybedorException.Throw("Command " + commandIDOrName + " is not in " + CommandMapFile + ".", "13");
            }
            return command.GetAttribute("ID");
        }

        /// <summary>
        /// The code that goes over the line for the command.
        /// </summary>
        internal string GetCode(string commandID)
        {
            XmlElement command = GetCommand(commandID);
            // A command without a Code attribute cannot be sent, so asking for its code throws
            // code 13.
            if (command.GetAttribute("Code").Length == 0)
            {
                throw SybedorException.Throw("Command " + commandID + " is not sent to the device.", "13");
            }
            return command.GetAttribute("Code");
        }

        private XmlElement FindCommand(string commandID)
        {
            return (XmlElement)CommandMap.SelectSingleNode("CmdMap/Command[@ID=\"" + commandID.Trim() + "\"]");
        }

        private XmlElement GetCommand(string commandID)
        {
            // Resolves an ID or a name to the ID first, so the result is never null: an unknown
            // command throws in GetCommandID.
            return FindCommand(GetCommandID(commandID));
        }

        #endregion

        #region Data fields

        public List<DataField> GetDataFields(string commandID)
        {
            return ReadDataFields(GetCommand(commandID));
        }

        public int GetDataPosition(string commandID, string dataFieldID)
        {
            // The position is zero-based in the order of the Field elements. With duplicate IDs
            // the first one wins.
            List<DataField> dataFields = GetDataFields(commandID);
            for (int i = 0; i < dataFields.Count; i++)
            {
                if (dataFields[i].ID == dataFieldID)
                {
                    return i;
                }
            }
            throw SybedorException.Throw("Command " + commandID + " has no data field " + dataFieldID + ".", "13");
        }

        /// <summary>
        /// Checks the data of an item (fields separated by ;) against the fields of the command.
        /// A bad field throws an exception whose Data["InfoData"] is the index of the field.
        /// </summary>
        public void CheckData(string commandID, string data)
        {
            List<DataField> dataFields = GetDataFields(commandID);
            // Splits at every ;, so empty data gives one empty value and matches only a command
            // with one field.
            string[] values = data.Split(';');
            if (values.Length != dataFields.Count)
            {
                throw SybedorException.Throw("Item has " + values.Length + " fields, command " + commandID + " has " + dataFields.Count + ".", "24");
            }

            for (int i = 0; i < dataFields.Count; i++)
            {
                string error = CheckValue(dataFields[i], values[i]);
                if (error != null)
                {
                    // The index i of the bad field becomes Data["InfoData"]. The cause stays null.
                    throw SybedorException.Throw(dataFields[i].Name + ": " + error, "24", null, i);
                }
            }
        }

        private static string CheckValue(DataField field, string value)
        {
            // The length is checked for every type first. With MaxLength 3, "1234" fails even as a
            // number.
            if (field.MaxLength > int.MinValue && value.Length > field.MaxLength)
            {
                return "the value is longer than " + field.MaxLength + " characters.";
            }
            if (field.ValueType == typeof(string))
            {
                return null;
            }

            decimal number;
            // Only a leading sign and a decimal point are allowed, not spaces or thousands
            // separators. For int, "3.0" passes because truncation leaves 3, while "3.5" fails.
            if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, DataCulture, out number)
                || (field.ValueType == typeof(int) && decimal.Truncate(number) != number))
            {
                return (field.ValueType == typeof(int) ? "'" + value + "' is not a whole number." : "'" + value + "' is not a number.");
            }
            // Counts the digits after '.': for "1.234", 5 - 1 - 1 = 3, which is more than Decimals
            // 2, so the value fails.
            if (field.Decimals >= 0 && value.IndexOf('.') >= 0 && value.Length - value.IndexOf('.') - 1 > field.Decimals)
            {
                return "'" + value + "' has more than " + field.Decimals + " decimal places.";
            }
            // Both bounds are inclusive and are parsed on each check. With Min "0" and Max "100",
            // "100" passes and "100.01" fails.
            if ((field.Minimum.Length > 0 && number < decimal.Parse(field.Minimum, DataCulture))
                || (field.Maximum.Length > 0 && number > decimal.Parse(field.Maximum, DataCulture)))
            {
                return "'" + value + "' is out of the range " + field.Minimum + " to " + field.Maximum + ".";
            }
            return null;
        }

        /// <summary>
        /// Reads the Field children in document order. GetDataFields uses it for commands and
        /// GetRecordName for journal records.
        /// </summary>
        private static List<DataField> ReadDataFields(XmlElement parent)
        {
            List<DataField> dataFields = new List<DataField>();
            foreach (XmlElement fieldElement in parent.SelectNodes("Field"))
            {
                DataField field = new DataField();
                field.ID = fieldElement.GetAttribute("ID");
                field.Name = fieldElement.GetAttribute("Name");
                field.Description = fieldElement.GetAttribute("Description");
                // Only the exact text "true" makes a field read-only.
                field.ReadOnly = fieldElement.GetAttribute("ReadOnly") == "true";
                switch (fieldElement.GetAttribute("Type"))
                {
                    case "Int":
                        field.ValueType = typeof(int);
                        break;
                    case "Decimal":
                        field.ValueType = typeof(decimal);
                        break;
                }
                // The Type switch above must run first, so that the default is converted to the
                // field's type rather than kept as a string.
                if (fieldElement.HasAttribute("Default"))
                {
                    field.DefaultValue = Convert.ChangeType(fieldElement.GetAttribute("Default"), field.ValueType, DataCulture);
                }
                if (fieldElement.HasAttribute("MaxLength"))
                {
                    // int.Parse throws a FormatException for an attribute that is not a whole
                    // number.
                    field.MaxLength = int.Parse(fieldElement.GetAttribute("MaxLength"));
                }
                if (fieldElement.HasAttribute("Decimals"))
                {
                    field.Decimals = int.Parse(fieldElement.GetAttribute("Decimals"));
                }
                // GetAttribute gives an empty string for a missing attribute, which CheckValue
                // reads as no bound.
                field.Minimum = fieldElement.GetAttribute("Min");
                field.Maximum = fieldElement.GetAttribute("Max");
                dataFields.Add(field);
            }
            return dataFields;
        }

        #endregion

        #region Journal data

        /// <summary>
        /// The record type and the data fields of a CZ record of the journal command.
        /// </summary>
        internal string GetRecordName(string commandID, string recordType, out List<DataField> dataFields)
        {
            // DecodeRecords passes the type as two upper-case hex digits, so Type attributes must
            // match that form, such as "0A".
            XmlElement record = (XmlElement)GetCommand(commandID).SelectSingleNode("Record[@Type=\"" + recordType + "\"]");
            // For an unknown record type the name is empty and there are no fields. JournalParser
            // then prints "Record" with the type and the bare values.
            dataFields = (record == null ? new List<DataField>() : ReadDataFields(record));
            return (record == null ? "" : record.GetAttribute("Name"));
        }

        /// <summary>
        /// The CZ record in an item that the D-Reader stored (in hex, as LoadJournalCZ gives it);
        /// an item that follows an empty one starts with its index and ;. Empty when the item holds no record.
        /// </summary>
        public string GetData(string commandID, int index, byte[] data)
        {
            // Called only so that an unknown command throws. The result is not used.
            GetCommand(commandID);
            string item = sybedorEncoding.GetString(data).Trim();
            // With index 5, "5;0A03..." becomes "0A03...". The prefix is removed once, and only
            // for this index.
            if (item.StartsWith(index.ToString() + ";"))
            {
                item = item.Substring(index.ToString().Length + 1);
            }
            // Accepts only a non-empty even number of upper-case hex digits, so "0a" or "ABC"
            // gives an empty string.
            return (Regex.IsMatch(item, "^([0-9A-F]{2})+$") ? item : "");
        }

        /// <summary>
        /// Journal text as it is shown: the begin of a receipt becomes a line,
        /// the control characters of the printer are left out.
        /// </summary>
        public string DecodeData(string data)
        {
            string text = data.Replace(BeginOfReceipt, "\n" + new string('-', 40) + "\n");
            // Removes 0x00 to 0x09 and 0x0B to 0x1F but keeps '\n' (0x0A), so the line breaks
            // added above survive while '\r' is dropped.
            return Regex.Replace(text, "[\\x00-\\x09\\x0B-\\x1F]", "");
        }

        #endregion
    }
}

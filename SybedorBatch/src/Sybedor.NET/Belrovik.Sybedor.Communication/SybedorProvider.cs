using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Talks to a Sybedor ECR, or to its D-Reader, over a serial port.
    /// A frame is STX, the ECR number (2 digits), the code of the command (3 characters, CmdMap.xml),
    /// the mode (1 character; O marks an online command, L the last one), the item index (6 characters, signed), the length of the data (4 hex digits),
    /// the data, the checksum (2 hex digits: the sum of the bytes from the ECR number to the end of the data)
    /// and ETX. The ECR answers with the same frame, the mode replaced by its status: A accepted,
    /// E end (there is no such item, or the ECR did not take the data), N refused (the data tell why).
    /// </summary>
    public class SybedorProvider : IDisposable
    {
        #region Private variables

        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        /// <summary>
        /// 2 digits of ECR number, 3 of code, 1 of mode or status, 6 of index and 4 of data length.
        /// </summary>
        private const int HeaderLength = 16;
        private const int LogoChunkLength = 256;
        /// <summary>
        /// Indexed by the numeric value of CommunicationMode, so the letters must stay in the order
        /// of that enum.
        /// </summary>
        private const string ModeCodes = "FIDTXJRM";
        private const char Accepted = 'A';
        private const char End = 'E';
        private const char Refused = 'N';

        private SybedorCommand Command;
        private SerialPort Port;
        private string EcrNumber;
        private CommunicationMode mode = CommunicationMode.Offline;
        private string deviceSerialNumber;
        private string onlineResponseData = "";
        /// <summary>
        /// Counts the parts read by LoadJournal. Only InitializeJournal2010 sets it back to 0, so
        /// further journal reads on the same provider continue where the last one ended.
        /// </summary>
        private int JournalIndex;

        private int ReadTimeout;
        private int PrintReadTimeout;
        private int InteractiveReadTimeout;
        private int LongResponseReadTimeout;
        private int MaxRetryCountOffline;
        private int MaxRetryCountOnline;
        private int RetryWaitTime;
        private string LogFile = "";

        private class Response
        {
            public char Status;
            public int Index;
            public string Data;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The device of Communic.cfg with this ID.
        /// </summary>
        public SybedorProvider(string deviceID)
        {
            Command = new SybedorCommand(deviceID);
            Configuration config = new Configuration(SybedorCommand.ConfigurationFile);
            string serialPort = "Devices/Device[@ID=\"" + deviceID + "\"]/SerialPort/";
            // The port starts with 8 data bits, no parity and one stop bit. This constructor then
            // takes parity, data bits and stop bits from the configuration; the other constructor
            // keeps those defaults.
            Initialize(config, config.GetSetting(serialPort + "@Name"), config.GetSettingInt(serialPort + "@BaudRate"));
            Port.Parity = (Parity)Enum.Parse(typeof(Parity), config.GetSetting(serialPort + "@PortParity"), true);
            Port.DataBits = config.GetSettingInt(serialPort + "@DataBits");
            Port.StopBits = (StopBits)Enum.Parse(typeof(StopBits), config.GetSetting(serialPort + "@PortStopBits"), true);
        }

        public SybedorProvider(string ecrNumber, string ecrType, string portName, int baudRate)
        {
            Command = new SybedorCommand(ecrNumber, ecrType);
            Initialize(new Configuration(SybedorCommand.ConfigurationFile), portName, baudRate);
        }

        private void Initialize(Configuration config, string portName, int baudRate)
        {
            int ecrNumber;
            // The number goes into the frame as two digits, so only 1 to 99 fit: 5 becomes "05".
            if (!int.TryParse(Command.EcrNumber, out ecrNumber) || ecrNumber < 1 || ecrNumber > 99)
            {
                throw SybedorException.Throw("ECR number " + Command.EcrNumber + " is not a number from 1 to 99.", "17");
            }
            EcrNumber = ecrNumber.ToString("00");
            Port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);

            ReadTimeout = config.GetSettingInt("Communication/@ReadTimeout");
            PrintReadTimeout = config.GetSettingInt("Communication/@PrintReadTimeout");
            InteractiveReadTimeout = config.GetSettingInt("Communication/@InteractiveReadTimeout");
            LongResponseReadTimeout = config.GetSettingInt("Communication/@LongResponseReadTimeout");
            MaxRetryCountOffline = config.GetSettingInt("Communication/@MaxRetryCountOffline");
            MaxRetryCountOnline = config.GetSettingInt("Communication/@MaxRetryCountOnline");
            RetryWaitTime = config.GetSettingInt("Communication/@RetryWaitTime");

            if (config.GetBoolean("Logging/@Enabled", true))
            {
                // The date is taken once here, so a run that passes midnight keeps writing to the
                // file of the day it started.
                LogFile = Path.Combine("logs", "communication" +
                    (config.GetBoolean("Logging/@FileNameDateExtended", true) ? "_" + DateTime.Now.ToString("yyyyMMdd") : "") + ".log");
            }
        }

        #endregion

        #region Properties

        public CommunicationMode Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        /// <summary>
        /// The serial number of the device, which Test gives.
        /// </summary>
        public string DeviceSerialNumber
        {
            get
            {
                // A failed test leaves the value null, so the next read tries again. Until then
                // the property gives "".
                if (deviceSerialNumber == null)
                {
                    TestDevice();
                }
                return deviceSerialNumber ?? "";
            }
        }

        public string OnlineResponseData
        {
            get { return onlineResponseData; }
        }

        #endregion

        #region Commands

        public string GetCommandID(string commandIDOrName)
        {
            return Command.GetCommandID(commandIDOrName);
        }

        public bool TestDevice()
        {
            try
            {
                deviceSerialNumber = Exchange("Test", 0, "").Data;
                return true;
            }
            catch (ApplicationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Releases the device from the communication (and ends its online mode); the device does not answer.
        /// </summary>
        public void WriteDisposeCommand()
        {
            // The device does not answer this frame, so it is only sent: there is no Receive and
            // no retry.
            Send(BuildFrame(Command.GetCode("Dispose"), ModeCode(), 0, new byte[0]));
        }

        /// <summary>
        /// The data of an item; past the last item an exception whose Data["Cause"] is EndCode.
        /// </summary>
        public string ReadItemData(string commandID, int index)
        {
            Response response = Exchange(commandID, index, "");
            if (response.Status == End)
            {
                // The cause EndCode lets callers tell the end of the items apart from a failure.
                throw SybedorException.Throw("Device has no item " + index + " of command " + commandID + ".", "40", "EndCode", null);
            }
            return response.Data;
        }

        /// <summary>
        /// The next item at or after the index; its ItemIndex is 0 when there is none.
        /// </summary>
        public CsvData TReadItem(string commandID, int index)
        {
            Response response = Exchange(commandID, index, "");
            // The answer carries the index of the item the device found, which may be past the one
            // asked for.
            return (response.Status == End ? new CsvData(0, "") : new CsvData(response.Index, response.Data));
        }

        public bool WriteItem(string commandID, int index, string data)
        {
            // False on status End. A refusal throws in Receive instead.
            return Exchange(commandID, index, data).Status == Accepted;
        }

        public bool DeleteItem(string commandID, int index)
        {
            return Exchange(commandID, index, "").Status == Accepted;
        }

        #endregion

        #region Online mode

        public void StartOnline()
        {
            Exchange("Online", 0, "");
        }

        /// <summary>
        /// Executes a command in online mode; its data are the item index and, for writing, a comma
        /// and the item data. The last command ends the online mode of the device.
        /// </summary>
        public bool OnlineWriteCommand(string commandID, string data, bool last)
        {
            // Cleared first so that after an exception the property does not show the answer to an
            // earlier command.
            onlineResponseData = "";
            // L or O takes the place of the mode letter. The index is always 0 because the item
            // index is part of the data.
            Response response = Exchange(commandID, 0, Command.SybedorEncoding.GetBytes(data), (last ? 'L' : 'O'), ModeReadTimeout());
            onlineResponseData = response.Data;
            return response.Status == Accepted;
        }

        #endregion

        #region Logo

        public void LoadLogo(byte[] logo)
        {
            if (!SendLogo("Logo", logo))
            {
                throw SybedorException.Throw("Device did not take the logo.", "41", "EndCode", null);
            }
        }

        public bool LoadLogoN(byte[] logo)
        {
            return SendLogo("LogoN", logo);
        }

        /// <summary>
        /// Sends the picture in parts numbered from 1, then its length under the index 0.
        /// </summary>
        private bool SendLogo(string commandID, byte[] logo)
        {
            // Example: 600 bytes go as parts 1 and 2 of 256 bytes and part 3 of 88, then "600"
            // under index 0. An empty logo sends only "0".
            for (int offset = 0; offset < logo.Length; offset += LogoChunkLength)
            {
                byte[] chunk = new byte[Math.Min(LogoChunkLength, logo.Length - offset)];
                Array.Copy(logo, offset, chunk, 0, chunk.Length);
                if (Exchange(commandID, offset / LogoChunkLength + 1, chunk, ModeCode(), PrintReadTimeout).Status != Accepted)
                {
                    return false;
                }
            }
            return Exchange(commandID, 0, Encoding.ASCII.GetBytes(logo.Length.ToString()), ModeCode(), PrintReadTimeout).Status == Accepted;
        }

        #endregion

        #region Journals

        /// <summary>
        /// The next part of the journal, empty when there is no more: the fiscal memory in the mode Text,
        /// the journal 2010 in the mode Default, else the electronic journal.
        /// </summary>
        public string LoadJournal()
        {
            // Any other mode, Offline included, reads the command Journal.
            string commandID = (mode == CommunicationMode.Text ? "JournalFM" : (mode == CommunicationMode.Default ? "Journal2010" : "Journal"));
            // Pre-increment, so after a reset the first part read is 1.
            Response response = Exchange(commandID, ++JournalIndex, "");
            return (response.Status == End ? "" : response.Data);
        }

        /// <summary>
        /// Starts reading the journal 2010 from its beginning.
        /// </summary>
        public void InitializeJournal2010()
        {
            Exchange("Journal2010", 0, "");
            JournalIndex = 0;
        }

        /// <summary>
        /// The CZ record with this index (in hex), empty past the last one.
        /// </summary>
        public string LoadJournalCZ(int index)
        {
            Response response = Exchange("JournalCZ", index, "");
            return (response.Status == End ? "" : response.Data);
        }

        /// <summary>
        /// The number of statements, the size and the free space of the D-Reader's card: "count;size;free".
        /// </summary>
        public string SybedorReaderInfo()
        {
            return Exchange("SybedorReaderInfo", 0, "").Data;
        }

        /// <summary>
        /// Reads the statements of the D-Reader from the statement number on, those of the date and later,
        /// into an archive: each statement is SYBEDOR, its CZ records each after 65;, then &lt;&lt;&lt;BONBEGIN&gt;&gt;&gt; and its text.
        /// </summary>
        public void SybedorReaderRead(int statementNumber, DateTime statementDate, string filePath, BackgroundWorker worker)
        {
            using (StreamWriter archive = new StreamWriter(filePath, false, Command.SybedorEncoding))
            {
                // Statements are numbered from 1. Cancellation is checked before each statement,
                // so the one being read is finished first.
                for (int index = Math.Max(statementNumber, 1); !worker.CancellationPending; index++)
                {
                    Response statement = Exchange("SybedorReaderJournalCZ", index, "");
                    if (statement.Status == End)
                    {
                        break;
                    }
                    string[] records = statement.Data.Split(';');
                    // The first field is the date as yyyyMMdd; any other form throws
                    // FormatException, which is not an ApplicationException. Older statements are
                    // still fetched and then passed over.
                    if (DateTime.ParseExact(records[0], "yyyyMMdd", CultureInfo.InvariantCulture) < statementDate.Date)
                    {
                        continue;
                    }
                    StringBuilder archiveData = new StringBuilder("SYBEDOR");
                    for (int i = 1; i < records.Length; i++)
                    {
                        archiveData.Append("65;" + records[i]);
                    }
                    // Must be the same text as BeginOfReceipt in SybedorCommand.
                    archiveData.Append("<<<BONBEGIN>>>" + Exchange("SybedorReaderText", index, "").Data);
                    archive.Write(archiveData.ToString());
                    // Progress is the number of characters of the statement, not a percentage. The
                    // worker must be set to report progress.
                    worker.ReportProgress(archiveData.Length);
                }
            }
        }

        #endregion

        #region Frames

        private Response Exchange(string commandID, int index, string data)
        {
            return Exchange(commandID, index, Command.SybedorEncoding.GetBytes(data), ModeCode(), ModeReadTimeout());
        }

        /// <summary>
        /// Sends the frame and reads the answer; without an answer the frame is sent again
        /// as many times as the mode allows.
        /// </summary>
        private Response Exchange(string commandID, int index, byte[] data, char modeCode, int readTimeout)
        {
            string code = Command.GetCode(commandID);
            byte[] frame = BuildFrame(code, modeCode, index, data);
            // Attempts are retries plus one: with 2 retries the frame goes out 3 times, with
            // RetryWaitTime only between sends.
            int retryCount = (mode == CommunicationMode.Online ? MaxRetryCountOnline : MaxRetryCountOffline);
            string cause = "";
            for (int attempt = 0; attempt <= retryCount; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(RetryWaitTime);
                }
                Send(frame);
                try
                {
                    // A refusal is an ApplicationException and is not caught here, so a refused
                    // command is never sent again.
                    return Receive(commandID, code, readTimeout);
                }
                catch (TimeoutException)
                {
                    cause = "Timeout";
                }
                catch (InvalidDataException)
                {
                    cause = "ChecksumError";
                }
            }
            // The cause is the failure of the last attempt, Timeout or ChecksumError.
            throw SybedorException.Throw("Device " + EcrNumber + " on " + Port.PortName + " does not answer the command " + commandID +
                " (" + (retryCount + 1) + " attempts).", "21", cause, null);
        }

        private byte[] BuildFrame(string code, char modeCode, int index, byte[] data)
        {
            // The index takes 6 characters, a negative one a minus and 5 digits: -1 is "-00001",
            // 42 is "000042". The header keeps its 16 characters only for indexes from -99999 to
            // 999999 and data up to FFFF bytes.
            byte[] header = Encoding.ASCII.GetBytes(EcrNumber + code + modeCode + (index < 0 ? "-" + (-index).ToString("00000") : index.ToString("000000")) + data.Length.ToString("X4"));
            // STX, header, data, 2 checksum characters and ETX.
            byte[] frame = new byte[1 + header.Length + data.Length + 3];
            frame[0] = STX;
            header.CopyTo(frame, 1);
            data.CopyTo(frame, 1 + header.Length);
            // The checksum covers the header and data but not STX and ETX.
            Encoding.ASCII.GetBytes(Checksum(frame, 1, header.Length + data.Length)).CopyTo(frame, frame.Length - 3);
            frame[frame.Length - 1] = ETX;
            return frame;
        }

        private static string Checksum(byte[] bytes, int start, int length)
        {
            int sum = 0;
            for (int i = start; i < start + length; i++)
            {
                sum += bytes[i];
            }
            // Example: bytes that add up to 0x1A3 give "A3".
            return (sum % 256).ToString("X2");
        }

        private void Send(byte[] frame)
        {
            if (!Port.IsOpen)
            {
                try
                {
                    Port.Open();
                }
                catch (Exception exc)
                {
                    throw SybedorException.Throw("Serial port " + Port.PortName + " cannot be opened.", exc, "20");
                }
            }
            // Bytes left from an earlier answer are dropped so they are not read as the answer to
            // this frame.
            Port.DiscardInBuffer();
            Port.Write(frame, 0, frame.Length);
            Log(">", frame);
        }

        /// <summary>
        /// Reads the answer of this device to the command; answers of other devices or commands are passed over.
        /// </summary>
        private Response Receive(string commandID, string code, int readTimeout)
        {
            // The timeout applies to each single read, not to the whole answer, so frames of other
            // devices can keep Receive waiting longer.
            Port.ReadTimeout = readTimeout;
            while (true)
            {
                // Bytes before STX are skipped. A timeout here ends this attempt.
                while (Port.ReadByte() != STX)
                {
                }
                byte[] header = ReadBytes(HeaderLength);
                string headerText = Encoding.ASCII.GetString(header);
                int length;
                // Characters 12 to 15 of the header are the data length in hex.
                if (!int.TryParse(headerText.Substring(12, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out length))
                {
                    throw new InvalidDataException("Bad length of data: " + headerText);
                }
                byte[] frame = new byte[1 + HeaderLength + length + 3];
                frame[0] = STX;
                header.CopyTo(frame, 1);
                // The 3 bytes after the data are the checksum and ETX.
                ReadBytes(length + 3).CopyTo(frame, 1 + HeaderLength);
                Log("<", frame);
                // A bad frame ends the attempt even when it came from another device, because this
                // check comes before the address test.
                if (Encoding.ASCII.GetString(frame, frame.Length - 3, 2) != Checksum(frame, 1, HeaderLength + length) || frame[frame.Length - 1] != ETX)
                {
                    throw new InvalidDataException("Bad checksum: " + headerText);
                }
                // An answer for another device or command is passed over and reading goes on.
                if (headerText.Substring(0, 2) != EcrNumber || headerText.Substring(2, 3) != code)
                {
                    continue;
                }

                Response response = new Response();
                response.Status = headerText[5];
                // Six characters with a sign, so "-00001" gives -1.
                response.Index = int.Parse(headerText.Substring(6, 6), CultureInfo.InvariantCulture);
                response.Data = Command.SybedorEncoding.GetString(frame, 1 + HeaderLength, length);
                if (response.Status == Refused)
                {
                    throw SybedorException.Throw("Device refused the command " + commandID + ": " + response.Data, "23", "NakCode", null);
                }
                return response;
            }
        }

        private byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                // Read returns what has arrived, at least one byte, or throws TimeoutException, so
                // the loop runs until count bytes are in.
                read += Port.Read(bytes, read, count - read);
            }
            return bytes;
        }

        private char ModeCode()
        {
            return ModeCodes[(int)mode];
        }

        /// <summary>
        /// Modes other than Offline, DirectID and Online use the long timeout.
        /// </summary>
        private int ModeReadTimeout()
        {
            switch (mode)
            {
                case CommunicationMode.Offline:
                case CommunicationMode.DirectID:
                    return ReadTimeout;
                case CommunicationMode.Online:
                    return InteractiveReadTimeout;
                default:
                    return LongResponseReadTimeout;
            }
        }

        private void Log(string direction, byte[] frame)
        {
            if (LogFile.Length == 0)
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            // Control characters are shown as '.'. The frame is decoded with the map's encoding,
            // so STX and ETX appear as dots.
            File.AppendAllText(LogFile, DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss.fff") + " " + Port.PortName + " " + direction + " " +
                Regex.Replace(Command.SybedorEncoding.GetString(frame), "[\\x00-\\x1F]", ".") + "\r\n");
        }

        #endregion

        public void Dispose()
        {
            if (Port.IsOpen)
            {
                Port.Close();
            }
            Port.Dispose();
        }
    }
}

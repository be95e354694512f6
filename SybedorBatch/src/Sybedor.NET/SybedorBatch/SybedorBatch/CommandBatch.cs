/*
 * Runs one command or a batch file of commands against a Sybedor device and reports each outcome
 * as a coded response entry. The constructor loads configuration, parses arguments with
 * GetInputParameters, opens a SybedorProvider and sets its mode, then passes each command through
 * ExecuteCommand. ExecuteCommand picks the online path, a session of raw commands, or the offline
 * path, which covers item reads, writes, deletes, logo uploads and journal transfers. Parsed
 * parameters live in instance fields that each offline command resets and refills, so commands
 * must run one at a time. Output rows go to the console and optional output files, responses and
 * errors go to dated log files, and progress goes to a window, renamed marker files, or both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Belrovik.Sybedor.Communication;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using MeltaVio;

namespace Belrovik.Sybedor.SybedorBatch
{
    /// <summary>
    /// Keeps all state for one run in instance fields; the constructor does the whole job, so
    /// creating the object runs the program.
    /// </summary>
    class CommandBatch
    {
        #region Private variables

        #region Settings variables
        
        /// <summary>
        /// Set by -p: values 1 or 3 enable progress marker files next to the output or input file,
        /// 2 or 3 enable the progress window, and any other value disables both.
        /// </summary>
        private bool ProgressBarFileAllowed = false;
        private bool ProgressBarWindowAllowed = false;

        #endregion

        #region Input parameters variables

        /// <summary>
        /// Set by -m; only "2" selects online mode, and any other value means offline.
        /// </summary>
        private string Mode = "1";
        /// <summary>
        /// When non-empty, this takes precedence over the four explicit device fields and is passed
        /// alone to SybedorProvider; it also prefixes the response log file name.
        /// </summary>
        private string DeviceID = "";
        /// <summary>
        /// Filled only from a -d value with exactly four comma-separated parts; all of them except
        /// the type must be non-empty to open the device this way.
        /// </summary>
        private string DeviceEcrNumber = "";
        private string DeviceEcrType = "";
        private string DevicePortName = "";
        /// <summary>
        /// Kept as text and converted in the constructor, where a non-number produces response code
        /// 17.
        /// </summary>
        private string DeviceBaudRate = "";
        /// <summary>
        /// Cleared by -e; while true, output, messages and help go to the console and the program
        /// waits for Enter before exiting.
        /// </summary>
        private bool EchoAllowed = true;
        /// <summary>
        /// Holds everything after -c, with every later argument joined on using spaces.
        /// </summary>
        private string Command = "";
        /// <summary>
        /// Path given with -b; its existence is checked during argument parsing.
        /// </summary>
        private string BatchFile = "";

        #endregion

        #region Command dependent variables

        /// <summary>
        /// Set by GetIndex; for Read commands, 0 means read items 1, 2, 3 and so on until the
        /// device signals the end.
        /// </summary>
        private int ItemIndex = 0;
        /// <summary>
        /// Set from the command's third field or, for journal downloads, from its second; when
        /// empty, rows go to the console only.
        /// </summary>
        private string OutputFile = "";
        private string InputFile = "";
        /// <summary>
        /// Inclusive bounds parsed from an a-b index; they have meaning only while
        /// UseRangeOfIndexes is true.
        /// </summary>
        private int LowerItemIndex;
        private int UpperItemIndex;
        private bool UseRangeOfIndexes = false;

        #endregion

        #region Print to file variables

        /// <summary>
        /// A relative path, so logs are created under the current working directory.
        /// </summary>
        private string LogDirectoryPath = "logs";
        private string LineBreak = "\r\n";
        /// <summary>
        /// Holds responses that could not be appended to the response log; they are flushed ahead
        /// of the next response that is written successfully.
        /// </summary>
        private string MissedResponses = "";
        
        #endregion

        #region Communicator variables

        /// <summary>
        /// Created in the constructor; every command method uses it, so none of them may run before
        /// device setup succeeds.
        /// </summary>
        private SybedorProvider SybedorPort = null;

        #endregion

        #region Progress bar variables

        /// <summary>
        /// Foreground thread that runs the progress window's message loop.
        /// </summary>
        private Thread ProgressBarThread = null;
        private ItemLoadBar CommunicationBar = null;

        #endregion

        #endregion

        /// <summary>
        /// Runs the whole program in order: configuration, argument parsing, device setup, mode
        /// selection, then the -c command followed by the -b batch file if both are given. Each
        /// early exit writes a response code first. Any exception not handled deeper is logged and
        /// turned into a response code by GetErrorCode.
        /// </summary>
        public CommandBatch(string[] args)
        {
            #region Load configuration
            // Builds the path to Communic.cfg in the executable's folder by replacing the module
            // name inside the full module path, so dir\SybedorBatch.exe becomes dir\Communic.cfg.
            Configuration cfg = new Configuration(Process.GetCurrentProcess().MainModule.FileName.Replace(Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            cfg.MergeConfiguration();
            #endregion
            
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            #region Main function
                
            try
            {
                if (!GetInputParameters(args))
                    return;

                #region Initiate device 
                try
                {
                    // A DeviceID takes precedence over explicit settings; the explicit form needs
                    // the ECR number, port name and baud rate, while the ECR type may be empty.
                    if (DeviceID.Length > 0)
                        SybedorPort = new SybedorProvider(DeviceID);
                    else if
                    (
                       DeviceEcrNumber.Length > 0 &&
                       DevicePortName.Length > 0 &&
                       DeviceBaudRate.Length > 0
                    )
                    {
                        int baudRate = 0;
                        try
                        {
                            // A non-numeric baud rate ends the run with code 17 before any device
                            // is opened.
                            baudRate = Convert.ToInt32(DeviceBaudRate);
                        }
                        catch(Exception)
                        {
                            WriteResponse("17", "");
                            return;
                        }

                        SybedorPort = new SybedorProvider(DeviceEcrNumber, DeviceEcrType, DevicePortName, baudRate);
                    }
                    else
                    {
                        // When there is neither a DeviceID nor a complete explicit configuration,
                        // the run ends with code 16.
                        WriteResponse("16", "");
                        return;
                    }
                        
                }
                catch (ApplicationException exc)
                {
                    // ApplicationExceptions raised while opening the device carry their own code,
                    // read by GetErrorCode; other exceptions fall through to the outer catch.
                    WriteResponse(GetErrorCode(exc), "");
                    return;
                }

                #endregion

                #region Set mode
                // Sets the default mode; ExecuteCommand may switch it for a single command and
                // restores it afterwards.
                if (Mode == "2")
                    SybedorPort.Mode = CommunicationMode.Online;
                else
                    SybedorPort.Mode = CommunicationMode.Offline;
                #endregion

                #region Execute command
                if (Command.Length > 0)
                    ExecuteCommand(Command, 1, 1);
                    
                #endregion

                #region Execute batch file
                if (BatchFile.Length > 0)
                    ExecuteBatchFile();
                #endregion
            }
            catch (Exception exc)
            {
                WriteError(exc);
                WriteResponse(GetErrorCode(exc), "");
            }
            // Keeps the console open until Enter is pressed, unless -e was given.
            if (EchoAllowed)
                Console.ReadLine();
            #endregion
        }
        
        #region Commnad execution functions
        /// <summary>
        /// Resolves the first comma field to a command ID, handles Test directly, and routes
        /// everything else to the online or offline executor. It returns false to stop a batch.
        /// line and length give the position among the effective batch lines, which the online path
        /// uses to open and close the session.
        /// </summary>
        private bool ExecuteCommand(string command, int line, int length)
        {
            string[] commandParts = command.Split(new char[] { ',' });
            string commandID = "";
            try
            {
                // An unknown name raises an ApplicationException; its code is reported together
                // with the help text.
                commandID = SybedorPort.GetCommandID(commandParts[0]);

            }
            catch (ApplicationException exc)
            {

                WriteResponse(GetErrorCode(exc), command);
                WriteError(exc);
                WriteHelp();
                return false;
            }

            CommunicationMode oldMode = SybedorPort.Mode;

            #region Test command
            // Test works in both modes; on success the response appends a comma and the device
            // serial number to the command text, otherwise it reports code 99.
            if (commandID == "Test")
            {
                bool testResult = SybedorPort.TestDevice();

                WriteResponse(testResult ? "00" : "99", command + (testResult ? "," + SybedorPort.DeviceSerialNumber : ""));

                return true;
            }
            #endregion


            #region Execute command
            // Journal transfers always run offline, even inside an online session; the previous
            // mode is saved above and restored below.
            if (commandID.Contains("Journal"))
                SybedorPort.Mode = CommunicationMode.Offline;

            bool result = false;
            // Online commands need the batch position to open and close the session, while offline
            // ones use line only in messages.
            if (SybedorPort.Mode == CommunicationMode.Online)
                result = ExecuteCommandOnline(command, line, length);
            else
                result = ExecuteCommandOffline(command, line);

            #endregion

            // Restoring the mode keeps a journal command in an online batch from switching the
            // commands that follow it.
            SybedorPort.Mode = oldMode;

            return result;
        }
        /// <summary>
        /// Reads the batch file and runs each effective line in order, stopping at the first
        /// command that returns false; the lines after it are not run.
        /// </summary>
        private void ExecuteBatchFile()
        {
            // the online mode starts with the first command and ends with the last one: blank and comment lines are left out
            string[] lines = Array.FindAll(File.ReadAllLines(BatchFile), line => line.Trim().Length != 0 && !line.Trim().StartsWith("#"));
            for (int i = 0; i < lines.Length; i++)
            {
                if (!ExecuteCommand(lines[i], i + 1, lines.Length))
                    return;
            }
        }
        /// <summary>
        /// Sends one raw command to the device in an online session. Only the first comma splits
        /// the text, so the data keeps its commas: "Cmd,a,b" sends the ID of Cmd with the data
        /// "a,b". The device's response data is appended to every response entry.
        /// </summary>
        private bool ExecuteCommandOnline(string command, int line, int length)
        {
            string[] parts = command.Split(new char[] { ',' }, 2);
            string commandID = SybedorPort.GetCommandID(parts[0]);
            string commandData = (parts.Length > 1 ? parts[1] : "");

            try
            {

                if (line == 1)
                    SybedorPort.StartOnline();

                if (!SybedorPort.OnlineWriteCommand(commandID, commandData, (line == length)))
                {
                    // A false result is reported with code 41 and stops the batch.
                    WriteResponseOnline("41", command, SybedorPort.OnlineResponseData);
                    WriteError("Writing command to device failed. Device returned end code. Command ID: " + commandID + " Data: " + commandData + " Line: " + line);
                    return false;
                }

                WriteResponseOnline("00", command, SybedorPort.OnlineResponseData);
                WriteMessage(commandID + ": " + commandData + " Response: " + SybedorPort.OnlineResponseData);

                return true;
            }
            catch (ApplicationException exc)
            {
                WriteResponseOnline(GetErrorCode(exc), command, SybedorPort.OnlineResponseData);
                WriteError("Writing command to device failed. Command ID: " + commandID + " Data: " + commandData + " Line: " + line, exc);
                return false;
            }

        }
        /// <summary>
        /// Parses the command's index or file field, then dispatches on substrings of the command
        /// ID in a fixed order: Read, TRead, Write, Delete, Logo, LogoN, Journal. An ID matching
        /// several substrings takes the first matching branch, which is why Read and Logo exclude
        /// TRead and LogoN. Apart from Dispose, each branch writes a response code and returns true
        /// on success or false to stop a batch.
        /// </summary>
        private bool ExecuteCommandOffline(string command, int line)
        {
            // These fields carry over from the previous batch line, so they are cleared before
            // parsing; ItemIndex is set by GetIndex when GetIndex succeeds.
            OutputFile = "";
            InputFile = "";
            UseRangeOfIndexes = false;

            string[] commandParts = command.Split(new char[] { ',' });
            string commandID = "";
            try
            {
                commandID = SybedorPort.GetCommandID(commandParts[0]);

            }
            catch (ApplicationException exc)
            {

                WriteResponse(GetErrorCode(exc), command);
                WriteError(exc);
                WriteHelp();
                return false;

            }

            #region Check dispose command
            // Dispose needs no parameters and writes no response entry.
            if (commandID == "Dispose")
            {
                SybedorPort.WriteDisposeCommand();
                return true;
            }
            #endregion

            // Every other command needs at least the ID and one parameter, for example "Read,5";
            // otherwise code 31 is reported.
            if (commandParts.Length < 2)
            {
                WriteResponse("31", command);
                WriteError("Wrong command syntax. Command: " + command + " Line: " + line);
                WriteHelp();
                return false;
            }

            #region Parse input parameters
            // Plain Read commands may take a range such as 3-7 in the second field; a field
            // without '-' leaves UseRangeOfIndexes false and falls through to GetIndex.
            if (commandID.Contains("Read") && !commandID.Contains("TRead"))
            {
                try
                {
                    GetIndexesRange(command, 1, line);
                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message);
                    WriteHelp();
                    return false;
                }
            }

            if (!UseRangeOfIndexes)
            {
                try
                {
                    // If this throws, the second field is not a number, so the catch below
                    // reinterprets it as a file path for the commands that accept one.
                    GetIndex(commandID, command, 1, line);
                }
                catch (ApplicationException exc)
                {
                    // JournalParse takes the second field as the journal file to parse, and other
                    // Journal commands as the file to download into. Write and Logo commands take
                    // it as an existing input file. Any other command reports the index error.
                    if (commandID.Contains("JournalParse"))
                        InputFile = commandParts[1];
                    else if (commandID.Contains("Journal"))
                        OutputFile = commandParts[1];
                    else if (commandID.Contains("Write") || commandID.Contains("Logo"))
                    {
                        if (File.Exists(commandParts[1]))
                            InputFile = commandParts[1];
                        else
                        {
                            WriteResponse("01", command);
                            WriteError("File " + commandParts[1] + " does not exists or value " + commandParts[1] + " is not number.");
                            WriteHelp();
                            return false;
                        }
                    }
                    else
                    {
                        WriteResponse(GetErrorCode(exc), command);
                        WriteError(exc.Message);
                        WriteHelp();
                        return false;
                    }

                }
            }

            #endregion

            #region Read
            if (commandID.Contains("Read") && !commandID.Contains("TRead"))
            {
                // The optional third field names the CSV output file, and each row is appended to
                // it.
                if (commandParts.Length > 2)
                    OutputFile = commandParts[2];

                string progressFile = "";
                try
                {
                    // A range read requests each index from Lower to Upper inclusive, and progress
                    // is a percentage: index 5 in range 3-10 is item 3 of 8, which gives 37
                    // percent.
                    if (UseRangeOfIndexes)
                    {
                        progressFile = CreateProgress(OutputFile);
                        for (int i = LowerItemIndex; i <= UpperItemIndex; i++)
                        {


                            WriteOutputData(new CsvData(i, SybedorPort.ReadItemData(commandID, i)));

                            progressFile = WriteProgress(progressFile, i - LowerItemIndex + 1, UpperItemIndex - LowerItemIndex + 1);

                        }
                        DeleteProgress(progressFile);
                    }
                    else
                    {
                        // Index 0 reads upward from item 1 with no upper bound. The loop ends only
                        // through an exception, and an end or done signal from the device is
                        // treated as success in the catch below.
                        if (ItemIndex == 0)
                        {
                            progressFile = CreateProgress(OutputFile);
                            while (true)
                            {
                                ItemIndex++;
                                WriteOutputData(new CsvData(ItemIndex, SybedorPort.ReadItemData(commandID, ItemIndex)));

                                // Without a known total, progress is the raw item count, so the
                                // marker file name steps every 10 items.
                                progressFile = WriteProgress(progressFile, ItemIndex);
                            }
                        }
                        else
                            WriteOutputData(new CsvData(ItemIndex, SybedorPort.ReadItemData(commandID, ItemIndex)));

                    }

                    WriteResponse("00", command);
                    return true;
                }
                catch (ApplicationException exc)
                {
                    // A Cause of EndCode or DoneCode means the device has no more items, which
                    // ends an open-ended or range read successfully and keeps the rows already
                    // written.
                    if (exc.Data["Cause"] != null)
                    {
                        if (exc.Data["Cause"].ToString() == "EndCode" || exc.Data["Cause"].ToString() == "DoneCode")
                        {
                            WriteResponse("00", command);

                            DeleteProgress(progressFile);
                            return true;
                        }
                    }
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message + " Line: " + line);

                    DeleteProgress(progressFile);
                    return false;
                }
            }
            #endregion

            #region TRead
            else if (commandID.Contains("TRead"))
            {
                if (commandParts.Length > 2)
                    OutputFile = commandParts[2];

                string progressFile = "";
                try
                {
                    // TRead follows the indexes that the device returns, so an a-b range is
                    // rejected with code 30.
                    if (UseRangeOfIndexes)
                    {
                        WriteError("Cannot use range of indexes with this type of command (TRead). Line: " + line);
                        WriteResponse("30", command);
                        return false;
                    }
                    bool readMore = true;
                    int index = ItemIndex;
                    progressFile = CreateProgress(OutputFile, LoadBarType.TRead);
                    while (readMore)
                    {
                        // The returned ItemIndex is the item actually delivered: asking for 0 and
                        // getting item 5 makes the next request 6, and an ItemIndex of 0 or less
                        // ends the walk.
                        CsvData readData = SybedorPort.TReadItem(commandID, index);

                        // Empty data is not written, but the walk still continues if an index came
                        // back.
                        if (readData.Data.Length > 0)
                            WriteOutputData(readData);

                        progressFile = WriteProgress(progressFile, index);

                        if (readData.ItemIndex > 0)
                            index = readData.ItemIndex + 1;
                        else
                            readMore = false;
                    }
                    DeleteProgress(progressFile);
                    WriteResponse("00", command);
                    return true;
                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message + " Line: " + line);

                    DeleteProgress(progressFile);
                    return false;
                }
            }
            #endregion

            #region Write
            else if (commandID.Contains("Write"))
            {
                // With an input file, each non-blank line is a CSV row that supplies its own item
                // index and data; the first row the device rejects or fails on stops the whole
                // command.
                if (InputFile.Length > 0)
                {
                    string[] lines = null;
                    try
                    {
                        lines = File.ReadAllLines(InputFile);
                    }
                    catch (Exception exc)
                    {
                        WriteResponse(GetErrorCode(exc), command);
                        WriteError(exc);
                        return false;
                    }

                    string progressFile = CreateProgress(InputFile);

                    for (int i = 0; i < lines.Length; i++)
                    {
                        progressFile = WriteProgress(progressFile, i + 1, lines.Length);
                        if (lines[i].Trim().Length != 0)
                        {
                            CsvData data = new CsvData();
                            data.CsvRow = lines[i];
                            try
                            {
                                // A false result means the device answered with an end code, which
                                // is reported as 41.
                                if (!SybedorPort.WriteItem(commandID, data.ItemIndex, data.Data))
                                {
                                    WriteError("Writing command to device failed. Device returned end code. Command ID: " + commandID + " Item index: " + data.ItemIndex + " Data: " + data.Data + " Line: " + line);
                                    WriteResponse("41", command);

                                    DeleteProgress(progressFile);
                                    return false;
                                }

                                WriteMessage(commandID + " :" + data.ItemIndex + ": " + data.Data + " OK");
                            }
                            catch (ApplicationException exc)
                            {
                                WriteResponse(GetErrorCode(exc), command);
                                WriteError("Writing command to device failed. Command ID: " + commandID + " Item index: " + data.ItemIndex + " Data: " + data.Data + " Line: " + line, exc);

                                DeleteProgress(progressFile);
                                return false;
                            }
                        }
                    }
                    WriteResponse("00", command);

                    DeleteProgress(progressFile);
                    return true;
                }
                
                // Without a file the form is ID,index,data, and the third field holds the data;
                // when it is absent, code 33 is reported.
                if (commandParts.Length < 3)
                {
                    WriteResponse("33", command);
                    WriteError("Wrong command syntax. Data to write are not set Command: " + command + " Line: " + line);
                    WriteHelp();
                    return false;
                }

                try
                {
                    // Reaching this point means GetIndex parsed the second field as a number.
                    if (!SybedorPort.WriteItem(commandID, ItemIndex, commandParts[2]))
                    {
                        WriteResponse("41", command);
                        WriteError("Writing command to device failed. Device returned end code. Command ID: " + commandID + " Item index: " + ItemIndex + " Data: " + commandParts[2] + " Line: " + line);
                        return false;
                    }

                    WriteResponse("00", command);
                    WriteMessage(ItemIndex + ": " + commandParts[2] + " OK");
                    return true;
                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError("Writing command to device failed. Command ID: " + commandID + " Item index: " + ItemIndex + " Data: " + commandParts[2] + " Line: " + line, exc);
                    return false;
                }
            }
            #endregion

            #region Delete
            else if (commandID.Contains("Delete"))
            {
                try
                {
                    // Deletes the single item at the parsed index; a false result means the device
                    // returned an end code.
                    if (!SybedorPort.DeleteItem(commandID, ItemIndex))
                    {
                        WriteResponse("41", command);
                        WriteError("Delete command failed. Device returned end code. Command ID: " + commandID + " Item index: " + ItemIndex + " Line: " + line);
                        return false;
                    }

                    WriteResponse("00", command);
                    WriteMessage(commandID + " :" + ItemIndex + " OK");

                    return true;

                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message + " Line: " + line);
                    return false;
                }
            }
            #endregion

            #region Logo
            else if (commandID.Contains("Logo") && !commandID.Contains("LogoN"))
            {
                // Reads the whole file named in the second field into memory and sends it in one
                // LoadLogo call.
                FileStream file = File.OpenRead(InputFile);
                byte[] logoData = new byte[file.Length];
                file.Read(logoData, 0, (int)file.Length);
                file.Close();

                try
                {
                    SybedorPort.LoadLogo(logoData);
                    WriteResponse("00", command);
                    return true;
                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message + " Line: " + line);
                    return false;
                }
            }
            #endregion

            #region LogoN
            else if (commandID.Contains("LogoN"))
            {
                // Works like Logo, but LoadLogoN reports a rejection by returning false, which is
                // reported as 41.
                FileStream file = File.OpenRead(InputFile);
                byte[] logoData = new byte[file.Length];
                file.Read(logoData, 0, (int)file.Length);
                file.Close();

                try
                {
                    if (SybedorPort.LoadLogoN(logoData))
                    {
                        WriteResponse("00", command);
                        return true;
                    }
                    else
                    {
                        WriteResponse("41", command);
                        return false;
                    }
                }
                catch (ApplicationException exc)
                {
                    WriteResponse(GetErrorCode(exc), command);
                    WriteError(exc.Message + " Line: " + line);
                    return false;
                }
            }
            #endregion

            #region Journal
            else if (commandID.Contains("Journal"))
            {
                // This branch makes no SybedorPort call; the file given in the second field is
                // handed to JournalParser.
                if (commandID.Contains("JournalParse"))
                {

                    try
                    {
                        JournalParser parser = new JournalParser();
                        parser.ParseFile(InputFile);
                        WriteResponse("00", command);
                        return true;
                    }
                    catch (ApplicationException exc)
                    {
                        WriteResponse(GetErrorCode(exc), command);
                        WriteError(exc.Message + " Line: " + line);
                        return false;
                    }
                }
                else
                {
                    // Journal downloads use the journal bar type, and progress here is the running
                    // number of characters received.
                    string progressFile = CreateProgress(OutputFile, LoadBarType.Journal);
                    try
                    {
                        if (commandID.Contains("JournalCZ"))
                        {
                            string data = "";
                            bool loadData = true;
                            int journalEntries = 0;

                            // JournalCZ pages are requested by number, starting at 1, until an
                            // empty string comes back; each page is written without a line break
                            // so the pieces join exactly.
                            int itemIndex = 1;
                            while (loadData)
                            {
                                data = SybedorPort.LoadJournalCZ(itemIndex);
                                itemIndex++;
                                journalEntries += data.Length;
                                progressFile = WriteProgress(progressFile, journalEntries);
                                if (data.Length > 0)
                                {
                                    WriteOutputData(data, false);
                                }
                                else
                                    loadData = false;
                            }

                            // An optional third field of y or Y then deletes the journal; a false
                            // result is raised as code 41 and reported by the catch below.
                            if (commandParts.Length > 2)
                            {
                                if (commandParts[2].ToLower() == "y" && !SybedorPort.WriteItem("DeleteJournalCZ", -1, ""))
                                    throw SybedorException.Throw("Deleting the journal failed. Device returned end code.", "41");
                            }
                        }
                        else
                        {
                            string data = "";
                            bool loadData = true;
                            int journalEntries = 0;
                            while (loadData)
                            {
                                // Other journals are fetched by repeated LoadJournal calls with no
                                // index, ending at the first empty chunk.
                                data = SybedorPort.LoadJournal();

                                journalEntries += data.Length;

                                progressFile = WriteProgress(progressFile, journalEntries);

                                if (data.Length > 0)
                                {
                                    WriteOutputData(data, false);
                                }
                                else
                                    loadData = false;
                            }
                        }

                        DeleteProgress(progressFile);
                        WriteResponse("00", command);
                        return true;
                    }
                    catch (ApplicationException exc)
                    {
                        WriteResponse(GetErrorCode(exc), command);
                        WriteError(exc.Message + " Line: " + line);
                        DeleteProgress(progressFile);
                        return false;
                    }
                }
            }
            #endregion

            else
            {
                // No known command family matched, so code 34 is reported.
                WriteResponse("34", command);
                return false;
            }
        }
        
        #endregion

        #region Parse input parameters
        /// <summary>
        /// Parses the field at indexPosition into ItemIndex. For plain Read commands, an empty
        /// field, "0" or a single space means 0, which reads everything; other commands require an
        /// integer. A parse failure becomes an exception with code 32, which ExecuteCommandOffline
        /// may reinterpret as a file path.
        /// </summary>
        private void GetIndex(string commandID, string command, int indexPosition, int line)
        {
            try
            {
                string[] commandParts = command.Split(new char[] { ',' });

                if (commandID.Contains("Read") && !commandID.Contains("TRead"))
                {
                    if (commandParts[indexPosition].Length == 0 ||
                        commandParts[indexPosition] == "0" ||
                        commandParts[indexPosition] == " ")
                        ItemIndex = 0;
                    else
                        ItemIndex = Convert.ToInt32(commandParts[indexPosition]);

                }
                else
                    ItemIndex = Convert.ToInt32(commandParts[indexPosition]);
            }
            catch (ArgumentException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }
            catch (OverflowException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }
            catch (FormatException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }
        }
        /// <summary>
        /// Detects an a-b range in the field at indexPosition and stores both ends, so "3-7" gives
        /// 3 and 7; a field without a dash turns range mode off. Text after a second dash is
        /// ignored, and an end that cannot be parsed, as in "-5", raises code 32.
        /// </summary>
        private void GetIndexesRange(string command, int indexPosition, int line)
        {
            try
            {
                string[] commandParts = command.Split(new char[] { ',' });

                if (commandParts[indexPosition].Contains("-"))
                {
                    string[] indexes = commandParts[indexPosition].Split(new char[] { '-' });
                    LowerItemIndex = Convert.ToInt32(indexes[0]);
                    UpperItemIndex = Convert.ToInt32(indexes[1]);
                    UseRangeOfIndexes = true;
                }
                else
                    UseRangeOfIndexes = false;
            }
            catch (ArgumentException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }
            catch (OverflowException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }
            catch (FormatException)
            {
                throw SybedorException.Throw("Wrong command syntax. Item index is not a number or range. Command: " + command + " Line: " + line, "32");
            }

        }
        /// <summary>
        /// Reads switches by their first two characters, with the value attached directly, as in
        /// -m2 or -dREG1. Unknown switches are ignored. It returns false after writing help or a
        /// response code when the arguments cannot be run.
        /// </summary>
        private bool GetInputParameters(string[] args)
        {
            if (args.Length == 0)
            {
                WriteHelp();
                return false;
            }
            bool argsOK = false;
            for (int i = 0; i < args.Length; i++)
            {
                string[] currentArg;

                // PadRight keeps a one-character argument from making Substring throw.
                switch (args[i].PadRight(2).Substring(0, 2))
                {
                    case "-m":
                        Mode = args[i].Remove(0, 2);
                        break;
                    case "-d":
                        // One part is a DeviceID; four parts are the ECR number, ECR type, port
                        // and baud rate; any other count is rejected with code 17.
                        currentArg = args[i].Remove(0, 2).Split(new char[] { ',' });
                        switch (currentArg.Length)
                        {
                            case 1:
                                DeviceID = currentArg[0];
                                break;
                            case 4:
                                DeviceEcrNumber = currentArg[0];
                                DeviceEcrType = currentArg[1];
                                DevicePortName = currentArg[2];
                                DeviceBaudRate = currentArg[3];
                                break;
                            default:
                                WriteError("Parameter " + args[i] + " does not contain all needed data to specify device.");
                                WriteResponse("17", "");
                                return false;
                        }
                        break;
                    case "-e":
                        EchoAllowed = false;
                        break;
                    case "-p":
                        switch (args[i].Remove(0, 2))
                        {
                            case "0":
                                ProgressBarFileAllowed = false;
                                ProgressBarWindowAllowed = false;
                                break;
                            case "1":
                                ProgressBarFileAllowed = true;
                                ProgressBarWindowAllowed = false;
                                break;
                            case "2":
                                ProgressBarFileAllowed = false;
                                ProgressBarWindowAllowed = true;
                                break;
                            case "3":
                                ProgressBarFileAllowed = true;
                                ProgressBarWindowAllowed = true;
                                break;

                            default:
                                ProgressBarFileAllowed = false;
                                ProgressBarWindowAllowed = false;
                                break;
                        }
                        break;
                    case "-c":
                        // -c takes the rest of the command line, so any switch after it becomes
                        // part of the command text and is not parsed.
                        Command = args[i].Remove(0, 2);
                        for (int j = i + 1; j < args.Length; j++)
                        {
                            Command = Command + " " + args[j];
                        }
                        argsOK = true;
                        break;
                    case "-b":
                        BatchFile = args[i].Remove(0, 2);
                        if (!File.Exists(BatchFile))
                        {
                            WriteError(BatchFile + " does not exists.");
                            WriteResponse("15", "");
                            return false;
                        }
                        break;
                    default:
                        break;
                }
                if (argsOK)
                    break;
            }

            // A device and at least one of -c or -b are required, and both may be given.
            if (DeviceID.Length == 0 && DeviceEcrNumber.Length == 0)
            {
                WriteError("Device ID is not set.");
                WriteHelp();
                WriteResponse("16", "");
                return false;
            }

            if (Command.Length == 0 && BatchFile.Length == 0)
            {
                WriteError("No command or batch file is set.");
                WriteHelp();
                WriteResponse("14", "");
                return false;
            }

            return true;
        }
        #endregion

        #region Write to file or console
        /// <summary>
        /// Echoes one CSV row and appends it to the output file if one is set. The file is opened
        /// and closed for each row, so rows already written are kept if a later read fails.
        /// </summary>
        private void WriteOutputData(CsvData data)
        {
            if (EchoAllowed)
                Console.WriteLine(data.CsvRow);
            if (OutputFile.Length > 0)
            {
                try
                {
                    StreamWriter writer = File.AppendText(OutputFile);
                    writer.WriteLine(data.CsvRow);
                    writer.Close();
                }
                catch (System.UnauthorizedAccessException exc)
                {
                    // All file failures are reported with code 02; DirectoryNotFoundException
                    // derives from IOException, so it must be caught before the general
                    // IOException clause.
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.ArgumentException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.IO.DirectoryNotFoundException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.IO.IOException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
            }
        }
        /// <summary>
        /// Writes the text followed by a line break.
        /// </summary>
        private void WriteOutputData(string data)
        {
            WriteOutputData(data, true);
        }
        /// <summary>
        /// Works like the CSV overload, but with addNewLine false it writes raw text, so journal
        /// chunks join without extra breaks.
        /// </summary>
        private void WriteOutputData(string data, bool addNewLine)
        {
            if (EchoAllowed)
            {
                if (addNewLine)
                    Console.WriteLine(data);
                else
                    Console.Write(data);
            }
            if (OutputFile.Length > 0)
            {
                try
                {
                    StreamWriter writer = File.AppendText(OutputFile);
                    if (addNewLine)
                        writer.WriteLine(data);
                    else
                        writer.Write(data);

                    writer.Close();
                }
                catch (System.UnauthorizedAccessException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.ArgumentException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.IO.DirectoryNotFoundException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
                catch (System.IO.IOException exc)
                {
                    throw SybedorException.Throw("Cannot open ouput file.", exc, "02");
                }
            }
        }
        /// <summary>
        /// Writes to the console only; nothing is logged.
        /// </summary>
        private void WriteMessage(string message)
        {
            if (EchoAllowed)
                Console.WriteLine(message);
        }
        /// <summary>
        /// Appends the exception's full text after the message.
        /// </summary>
        private void WriteError(string message, Exception exc)
        {
            WriteError(message + "\n\r" + exc.ToString());
        }
        private void WriteError(Exception exc)
        {
            WriteError(exc.ToString());
        }
        /// <summary>
        /// Writes the message to the console when echo is on, then appends it with a millisecond
        /// timestamp and a blank line to a daily error_yyyyMMdd.log file in the log directory.
        /// </summary>
        private void WriteError(string message)
        {
            if (EchoAllowed)
                Console.WriteLine(message);

            string errorLogFilePath = LogDirectoryPath + "/error_" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            CreateLog(errorLogFilePath);

            StreamWriter errorLogWriter = new StreamWriter(errorLogFilePath, true);

            errorLogWriter.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss.fff") + " " + message);
            errorLogWriter.WriteLine();

            errorLogWriter.Close();
        }

        /// <summary>
        /// Response entries join their fields with backslashes: code\command\device response.
        /// </summary>
        private void WriteResponseOnline(string errorCode, string command, string response)
        {
            WriteResponse(errorCode + "\\" + command + "\\" + response);
        }
        private void WriteResponse(string errorCode, string command)
        {
            WriteResponse(errorCode + "\\" + command);
        }
        /// <summary>
        /// Joins errorLines with commas after the command and drops the trailing comma, so code 41
        /// with lines a and b gives 41\cmd\a,b.
        /// </summary>
        private void WriteResponse(string errorCode, string command, string[] errorLines)
        {
            string output = "";
            foreach (string line in errorLines)
                output += line + ",";

            WriteResponse(errorCode + "\\" + command + "\\" + output.Remove(output.Length - 1));
        }
        /// <summary>
        /// Appends one response entry, followed by two line breaks, to a daily .err file named by
        /// DeviceID and yyMMdd; with explicit device settings DeviceID is empty, so the name is
        /// only the date. If the append fails, the entry is kept in MissedResponses and copied to a
        /// .tmp file beside the log. The next successful call writes the missed entries first,
        /// which keeps the log in order.
        /// </summary>
        private void WriteResponse(string message)
        {
            string errorLogFilePath = LogDirectoryPath + "/" + DeviceID + DateTime.Now.ToString("yyMMdd") + ".err";

            try
            {
                if (!string.IsNullOrEmpty(MissedResponses))
                {
                    File.AppendAllText(errorLogFilePath, MissedResponses);
                    MissedResponses = "";
                }
                File.AppendAllText(errorLogFilePath, message + LineBreak + LineBreak);
            }
            catch (Exception exc)
            {
                MissedResponses += (message + LineBreak + LineBreak);
                WriteError(exc);
                try
                {
                    File.AppendAllText(errorLogFilePath + ".tmp", message + LineBreak + LineBreak);
                }
                catch (Exception exc2)
                {
                    WriteError(exc2);
                }
            }
        }
        /// <summary>
        /// Returns the code stored in the exception's Data under ErrorCode, or 99 when it is
        /// missing or empty. This overload is chosen for arguments typed as ApplicationException,
        /// and the Exception overload below does the same for everything else.
        /// </summary>
        private string GetErrorCode(ApplicationException appExcp)
        {
            if (appExcp.Data["ErrorCode"] != null)
                if (appExcp.Data["ErrorCode"].ToString().Length > 0)
                    return appExcp.Data["ErrorCode"].ToString();
            return "99";
        }
        private string GetErrorCode(Exception excp)
        {
            if (excp.Data["ErrorCode"] != null)
                if (excp.Data["ErrorCode"].ToString().Length > 0)
                    return excp.Data["ErrorCode"].ToString();
            return "99";
        }
        /// <summary>
        /// Creates the log directory and an empty log file if either is missing, before WriteError
        /// opens the file for appending.
        /// </summary>
        private void CreateLog(string errorLogFilePath)
        {
            if (!Directory.Exists(LogDirectoryPath))
                Directory.CreateDirectory(LogDirectoryPath);

            if (!File.Exists(errorLogFilePath))
            {
                StreamWriter errorLogWriter = File.CreateText(errorLogFilePath);
                errorLogWriter.Close();
            }
        }

        #region Progress handling
        /// <summary>
        /// Converts a count into a whole percent using integer division, so 3 of 8 gives 37, then
        /// records it.
        /// </summary>
        private string WriteProgress(string fileName, int progress, int destination)
        {
            int percent = (progress * 100) / destination;

            return WriteProgress(fileName, percent);
        }
        /// <summary>
        /// Updates the window bar and, with file progress on, renames the marker file after the
        /// progress rounded down to a multiple of 10. fileName is the current marker name returned
        /// by the previous call, and the new name is returned, so callers must keep passing the
        /// result back.
        /// </summary>
        private string WriteProgress(string fileName, int progress)
        {
            if (ProgressBarWindowAllowed)
            {
                CommunicationBar.ItemIndex = progress;                
            }

            // An empty name means no marker file is tracked for this command.
            if (fileName.Length == 0)
                return "";

            if (ProgressBarFileAllowed)
            {
                // For example 37 gives 30, so the marker is renamed at most once per step of 10.
                int progressFileIndex = progress - (progress % 10);
                string progressFile = ProgressFileName(fileName, progressFileIndex);
                // The marker is moved only when the step changes; within the same step the target
                // name is the current marker, so it already exists.
                if (!File.Exists(progressFile))
                {
                    FileInfo inFile = new FileInfo(fileName);
                    inFile.MoveTo(progressFile);
                }
                return progressFile;
            }
            else
                return "";


        }
        private string CreateProgress(string fileName)
        {
            return CreateProgress(fileName, LoadBarType.Offline);

        }
        /// <summary>
        /// Starts the progress window on its own foreground thread when allowed. Then, with file
        /// progress on, it creates an empty marker named after fileName with the suffix 0, so
        /// data.csv gives data.0. It returns the marker name, or an empty string when there is no
        /// file or no file progress.
        /// </summary>
        private string CreateProgress(string fileName, LoadBarType barType)
        {
            if (ProgressBarWindowAllowed)
            {
                // The window is placed at the bottom-right corner of the primary screen's working
                // area, then shifted up and left by its own size so it stays fully visible.
                CommunicationBar = new ItemLoadBar("Sybedor progress", new Point(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Right, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom));
                CommunicationBar.Location -= CommunicationBar.Size;
                CommunicationBar.HideCancelButton = true;
                CommunicationBar.BarType = barType;
                ThreadStart start = new ThreadStart(ShowProgressBar);

                ProgressBarThread = new Thread(start);
                // As a foreground thread, it keeps the process alive until DeleteProgress closes
                // the window.
                ProgressBarThread.IsBackground = false;
                ProgressBarThread.Name = "SybedorLoadBarThread";
                ProgressBarThread.Priority = ThreadPriority.Highest;

                ProgressBarThread.Start();
            }


            if (fileName.Length == 0)
                return "";

            if (ProgressBarFileAllowed)
            {
                string progressFile = ProgressFileName(fileName, 0);
                File.CreateText(progressFile).Close();

                return progressFile;
            }
            else
                return "";
        }

        /// <summary>
        /// Runs the window's message loop on the progress thread until the form is closed.
        /// </summary>
        private void ShowProgressBar()
        {
            System.Windows.Forms.Application.Run(CommunicationBar);
        }
        /// <summary>
        /// Closes the window if it exists, then deletes the marker file; window errors are logged
        /// and do not stop the file cleanup.
        /// </summary>
        private void DeleteProgress(string fileName)
        {
            try
            {
                if (ProgressBarWindowAllowed)
                {
                    if (CommunicationBar != null)
                    {
                        CommunicationBar.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                WriteError(exc);
            }
            if (fileName.Length == 0)
                return;
            if (ProgressBarFileAllowed)
            {
                if (File.Exists(fileName))
                    File.Delete(fileName);
            }
            
        }
        /// <summary>
        /// Replaces everything after the last dot with the progress number, or adds a dot when
        /// there is none: data.csv with 30 gives data.30, report with 0 gives report.0, and data.10
        /// with 20 gives data.20.
        /// </summary>
        private string ProgressFileName(string fileName, int progress)
        {
            return (fileName.Contains(".") ? fileName.Remove(fileName.LastIndexOf(".") + 1) : fileName + ".") + progress.ToString();
        }
        #endregion
        #endregion

        /// <summary>
        /// Prints usage to the console and waits for Enter; with -e it does nothing.
        /// </summary>
        private void WriteHelp()
        {
            if (EchoAllowed)
            {
                Console.WriteLine("Parameters:");
                Console.WriteLine("-m \t Operating mode. Possible values: \n\t 1 - offline communication (default value)\n\t 2 - online communication");
                Console.WriteLine("-d \t DeviceID or Device configuration.\n\t DeviceID - Used to load configuration of device \n\t and serial port from Communic.cfg.\n\t Device configuration format: EcrNumber,EcrType,PortName,BaudRate");
                Console.WriteLine("-e \t Echo disallowed. Using this parameter disables \n\t writing any echo to console.");
                Console.WriteLine("-p \t Progress bar mode: 0 (none), 1 (file), 2 (window), 3 (both)");
                Console.WriteLine("-c \t Command to execute.\n\t Command format - offline(Read): CommandID,ItemIndex[,OutputFile]\n\t Command format - offline(Write): CommandID,(ItemIndex,Data)/InputFile\n\t Command format - online: CommandID[,Data]\n\t CommnadID: ID or Name of Command (look in CmdMap.xml)\n\t ItemIndex: Index of item or range of indexes (1-5)\n\t OutputFile:Path to file to store data in\n\t Data:      Data to write in csv format (used only in Write commands)\n\t InputFile: Path to file with input data to write");
                Console.WriteLine("-b \t Batch file. Full path to file with commands.");

                Console.ReadLine();
            }
        }
    }
}

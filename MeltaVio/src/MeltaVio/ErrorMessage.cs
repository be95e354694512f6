/*
 * Reports errors by appending a time-stamped entry to a daily log file and then showing an
 * ErrorMessageBox modally with the short message. The public overloads funnel into two private
 * Write methods that differ only in whether ShowDialog receives an owner. For exceptions, Message
 * is shown and logged as the header, while ToString, which includes the stack trace, is logged as
 * detail.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MeltaVio
{
    public class ErrorMessage
    {
        public static void Write(string message)
        {
            // Passes an empty detail, so the log entry gets only its header line.
            ErrorMessage.Write(message, "");
        }

        public static void Write(Exception excp)
        {
            ErrorMessage.Write(excp.Message, excp.ToString());
        }

        public static void Write(IWin32Window owner, Exception excp)
        {
            ErrorMessage.Write(owner, excp.Message, excp.ToString());
        }

        public static void Write(string message, Exception excp)
        {
            ErrorMessage.Write(message, excp.ToString());
        }

        private static void Write(string message, string excpMessage)
        {
            // The entry is logged before the dialog opens, so it is on disk even while the modal
            // box waits.
            WriteLog(message, excpMessage);
            ErrorMessageBox messageBox = new ErrorMessageBox();
            messageBox.ErrorMessage = message;
            messageBox.ShowDialog();
        }

        private static void Write(IWin32Window owner, string message, string excpMessage)
        {
            WriteLog(message, excpMessage);
            ErrorMessageBox messageBox = new ErrorMessageBox();
            messageBox.ErrorMessage = message;
            messageBox.ShowDialog(owner);
        }
        
        private static void WriteLog(string message, string excpMessage)
        {
            // Opens in append mode and resolves the file on each call, so every entry goes into
            // the file for the day it is written. The header uses the day.month.year
            // hours.minutes.seconds.milliseconds format.
            StreamWriter streamWriter = new StreamWriter(ErrorLogFile(), true);
            streamWriter.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH.mm.ss.fff") + " " + message);
            if (excpMessage.Length > 0)
            {
                streamWriter.WriteLine(excpMessage);
            }
            streamWriter.WriteLine();
            streamWriter.Close();
        }

        /// <summary>
        /// "logs" is a relative path, so it resolves against the current working directory. Files
        /// are named error_yyyyMMdd.log, and an empty file is created if none exists yet.
        /// </summary>
        private static string ErrorLogFile()
        {
            string directory = "logs";
            string fileName = directory + "/error_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            if (!File.Exists(fileName))
            {
                StreamWriter streamWriter = File.CreateText(fileName); 
                streamWriter.Close();
            }
            return fileName;
        }
    }
}

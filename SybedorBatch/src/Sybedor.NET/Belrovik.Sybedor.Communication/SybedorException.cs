using System;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Builds the ApplicationExceptions of the communication library. The callers read
    /// Data["ErrorCode"] (the result code of Datecsb), Data["Cause"] (EndCode, DoneCode, ...)
    /// and Data["InfoData"] (the index of a bad data field).
    /// </summary>
    public static class SybedorException
    {
        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw
        /// SybedorException.Throw(...) and the compiler sees that the method ends there.
        /// </summary>
        public static ApplicationException Throw(string message, string errorCode)
        {
            return Throw(message, null, errorCode);
        }

        public static ApplicationException Throw(string message, Exception innerException, string errorCode)
        {
            ApplicationException exception = new ApplicationException(message, innerException);
            exception.Data["ErrorCode"] = errorCode;
            return exception;
        }

        /// <summary>
        /// Cause and InfoData are always set, to null when not given.
        /// </summary>
        internal static ApplicationException Throw(string message, string errorCode, string cause, object infoData)
        {
            ApplicationException exception = Throw(message, errorCode);
            exception.Data["Cause"] = cause;
            exception.Data["InfoData"] = infoData;
            return exception;
        }
    }
}

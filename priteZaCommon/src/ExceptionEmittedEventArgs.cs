using System;

namespace priteZaCommon
{
    /// <summary>
    /// An exception a data object met while refreshing, with the SQL it was running if known.
    /// </summary>
    public class ExceptionEmittedEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }
        public string Message { get; private set; }

        public ExceptionEmittedEventArgs(Exception exception, string message = null)
        {
            Exception = exception;
            Message = message ?? exception?.Message;
        }
    }
}

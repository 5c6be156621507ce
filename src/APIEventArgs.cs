/*
 * Event argument types that carry a single read-only payload: the exception behind a lost
 * connection, a raw message text, or an array of computed values.
 */
using System;

namespace MercuryRtApiSdk
{
    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class ValuesComputedEventArgs : EventArgs
    {
        /// <summary>
        /// Entries are null where a received field did not parse as a number.
        /// </summary>
        public ValuesComputedEventArgs(double?[] values)
        {
            Values = values;
        }

        public double?[] Values { get; }
    }
}

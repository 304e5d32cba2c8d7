/*
 * Holds one immutable log entry, pairing a timestamp with its message text, both fixed at
 * construction.
 */
using System;

namespace Telvanex.LogCollection.Model
{
    public sealed class LogItem
    {
        public DateTime TimeStamp { get; }

        public string Message { get; }

        public LogItem(DateTime timeStamp, string message)
        {
            TimeStamp = timeStamp;
            Message   = message;
        }
    }
}

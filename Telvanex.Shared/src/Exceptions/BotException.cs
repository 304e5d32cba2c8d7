using System;

namespace Telvanex.Shared.Exceptions
{
    /// <summary>
    /// An error reported by the bot or found in its answer. ErrorCode is the device's error number,
    /// 0 when the error was not reported by the device.
    /// </summary>
    public class BotException : Exception
    {
        public BotException(string message) : base(message)
        {
        }

        public BotException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public BotException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public int ErrorCode { get; }
    }

    /// <summary>
    /// The script running on the bot has ended while it was still waited for.
    /// </summary>
    public class BotScriptEndedException : BotException
    {
        public BotScriptEndedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An error after which the device cannot be used any more.
    /// </summary>
    public class FatalException : Exception
    {
        public FatalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

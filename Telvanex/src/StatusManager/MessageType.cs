namespace Telvanex.StatusManager
{
    /// <summary>Encapsulates a custom message box.</summary>
    public enum MessageType: uint
    {
        /// <summary>Encapsulates a MsgBxIcnInf popup message window.</summary>
        Info = 0,
        /// <summary>Encapsulates a MsgBxIcnQes popup message window.</summary>
        Question = 1,
        /// <summary>Encapsulates a MsgBxIcnWrn popup message window.</summary>
        Warning = 2,
        /// <summary>Encapsulates a MsgBxIcnErr popup message window.</summary>
        Error = 3
    }
}

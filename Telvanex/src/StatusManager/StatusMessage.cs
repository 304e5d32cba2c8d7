/*
 * A status message with a type, text and optional actions. Closing it records whether it was
 * resolved and raises CloseRequested so its owner can remove it.
 */
using Telvanex.Base.Commands;

using System;
using System.Collections.Generic;

namespace Telvanex.StatusManager
{
  public class StatusMessage
  {
    internal event EventHandler<EventArgs> CloseRequested;

    public StatusMessage(MessageType messageType, string text,
      bool isActionRequired = true, params StatusAction[] statusActions)
    {
      MessageType = messageType;
      Text = text;
      IsActionRequired = isActionRequired;
      StatusActions = statusActions;
      // The second delegate passed to ConditionalDelegateCmd is true only when no action is
      // required, and the first closes the message unresolved.
      CancelCmd = new ConditionalDelegateCmd(() => Close(false), () => IsActionRequired == false);
    }

    public MessageType MessageType { get; }
    public string Text { get; set; }
    public IEnumerable<StatusAction> StatusActions { get; }
    public bool Resolved { get; private set; }
    public bool IsActionRequired { get; }
    public ConditionalDelegateCmd CancelCmd { get; }

    public void Close(bool resolved)
    {
      // Messages that need no action always count as resolved. For example, Close(false) with
      // isActionRequired false sets Resolved to true.
      Resolved = resolved || IsActionRequired == false;
      CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString()
    {
      return Text;
    }
  }
}

namespace Telvanex.StatusManager
{
	/// <summary>
	/// Can be used as a general interface to push messages to. Any class that wants to show messages for a longer period
	/// of time (e.g. a window) should implement this interface and get the message from the StatusManager.
	/// </summary>
	public interface IStatusMessageContainer
	{
		/// <summary>
		/// Add a message to the display queue.
		/// </summary>
		/// <param name="msg">Message to add.</param>
		void AddMessage(StatusMessage msg);
	}
}

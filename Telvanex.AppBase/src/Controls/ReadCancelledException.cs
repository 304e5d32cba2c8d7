using System;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Thrown when a console read was cancelled.
	/// </summary>
	public sealed class ReadCancelledException : Exception
	{
		/// <summary>
		/// Thrown by ConsoleVM.ReadLine when the running command is cancelled while waiting for
		/// input.
		/// </summary>
		public ReadCancelledException(string msg) : base(msg)
		{
		}
	}
}

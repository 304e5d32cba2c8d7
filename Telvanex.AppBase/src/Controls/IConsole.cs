using System.Threading;

namespace Telvanex.Base.Controls
{
	/// <summary>
	/// Console surface offered to commands. ReadLine is valid only while a command runs.
	/// GetCancelToken returns the token current at the call, so fetch it once when the command
	/// starts.
	/// </summary>
	public interface IConsole
	{
		/// <summary>
		/// Try to register a command
		/// </summary>
		/// <param name="command">the command</param>
		/// <returns>true, if the command was successful registered, otherwise false.</returns>
		bool TryRegister(IConsoleCommand command);
		/// <summary>
		/// Writes a message to the console.
		/// </summary>
		/// <param name="message"></param>
		void WriteLine(string message = "");
		/// <summary>
		/// Writes an object to the console.
		/// </summary>
		/// <param name="obj"></param>
		void WriteLine(object obj);
		/// <summary>
		/// Writes a formatted message to the console.
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		void WriteLine(string format, params object[] args);
		/// <summary>
		/// Request an input from the console. This method must be called from a IConsoleCommand.
		/// </summary>
		/// <param name="message">A message that is written to the console before the prompt. Use in combination with an empty_prompt to provide the user with a dialog like a simple input prompt.</param>
		/// <returns>The submitted input text</returns>
		string ReadLine(string message = "");
		/// <summary>
		/// Removes all console output from the output list, which clears the ui.
		/// </summary>
		void ClearOutput();
		/// <summary>
		/// Clears the history of all submitted commands, which also removes the history from the ui.
		/// </summary>
		void ClearCommandHistory();
        /// <summary>
        /// The IConsoleCommand should periodically check whether the console was cancelled and return immediately.
        /// </summary>
        /// <returns></returns>
        CancellationToken GetCancelToken();
		/// <summary>
		/// Cancels the running command.
		/// </summary>
		void Cancel();
		/// <summary>
		/// Cancels the running command and prepares the console for shutdown. This should be called just before the app exits.
		/// </summary>
		void Exit();
	}
}

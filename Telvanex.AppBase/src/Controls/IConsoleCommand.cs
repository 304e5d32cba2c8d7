/*
 * A console command, found by CommandKey and run with the rest of the line.
 */
namespace Telvanex.Base.Controls
{
	public interface IConsoleCommand
	{
		string CommandKey { get; }
		void Execute(string argString);
	}
}

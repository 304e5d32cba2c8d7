using System;
using System.Windows.Input;

namespace Telvanex.Base.Commands
{
	/// <summary>
	/// This is the base class for every ui command implementation. In order to work well with all ui interfaces the RaiseCanExecuteChanged 
	/// method should be overriden and use the Dispatcher API to notify the main thread to check CanExecute.
	/// <see cref="http://msdn.microsoft.com/de-de/library/system.windows.input.icommand.canexecutechanged.aspx"/>
	/// </summary>
	public abstract class DelegateCmdBase : ICommand
	{
		/// <summary>
		/// This event is raised to notify the UI to check CanExecute again.
		/// </summary>
		public event System.EventHandler CanExecuteChanged;
		/// <summary>
		/// Determines whether the command can be executed or not based on a specific implementation.
		/// </summary>
		/// <param name="parameter">Any parameter</param>
		/// <returns>true if the command can be executed otherwise false.</returns>
		public abstract bool CanExecute(object parameter);
		/// <summary>
		/// Executes the command with the provided, given parameter.
		/// </summary>
		/// <param name="parameter">Any command parameter</param>
		/// <remarks>If the command cannot be executed, this should throw an exception. It is the callers responsiblity to check CanExecute before calling Execute to avoid this exception.</remarks>
		public abstract void Execute(object parameter);
		/// <summary>
		/// This should be called when CanExecute could return a different result compared to the result at the last time it was called.
		/// </summary>
		public virtual void RaiseCanExecuteChanged(object sender)
		{
			// Handlers run synchronously on the calling thread with the given sender. Nothing here
			// marshals to the dispatcher, so a worker thread raising this reaches WPF handlers on
			// that worker.
			CanExecuteChanged?.Invoke(sender, System.EventArgs.Empty);
		}
	}
}

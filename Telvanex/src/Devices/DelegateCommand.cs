/*
 * Wraps an action as a command that reports itself unavailable while running, raising
 * CanExecuteChanged before and after the action; the finally block re-enables it even if the
 * action throws.
 */
using System;
using System.Windows.Input;

namespace Telvanex.Devices
{	public class DelegateCommand : ICommand
	{	private bool executing = false;
		public event EventHandler CanExecuteChanged;

		private readonly Action<object> action;

		public DelegateCommand(Action<object> action) => this.action = action;


		public bool CanExecute(object parameter) => !executing;

		public void Execute(object parameter)
		{	executing = true;
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);

			try {action(parameter);}
			finally
			{	executing = false;
				CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}

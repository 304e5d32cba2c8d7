using System;
using System.Windows.Input;

namespace Telvanex.Base.Commands
{
	/// <summary>
	/// Wraps a delegate in a command for easy binding to a button or other object which accepts a command as an input.
	/// </summary>
	/// <example><code>
	/// public class ViewModel
	/// {
	///		public void Action(object param) { ... }
	///		public ICommand Cmd { get; }
	///		public ViewModel()
	///		{
	///			Cmd = new DelegateCmd(Action);
	///		}
	/// }
	/// </code></example>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Nicht verwendete Parameter entfernen", Justification = "<Must be matched>")]
	public class DelegateCmd : DelegateCmdBase
	{
		private readonly Action<object> action;

		/// <summary>
		/// Constructs a new delegate command
		/// </summary>
		/// <param name="action"></param>
		public DelegateCmd(Action<object> action)
		{
			this.action = action;
		}
		/// <summary>
		/// Determines whether the command can be executed or not based on a specific implementation.
		/// This class always allows the execution.
		/// </summary>
		/// <param name="parameter">Any parameter</param>
		/// <returns>true if the command can be executed otherwise false.</returns>
		public override bool CanExecute(object parameter)
		{
			return true;
		}
		/// <summary>
		/// Executes the command with the provided, given parameter.
		/// </summary>
		/// <param name="parameter">Any command parameter</param>
		public override void Execute(object parameter)
		{
			action(parameter);
		}
	}

	/// <summary>
	/// Typed variant. Execute casts the parameter, so null becomes default for reference types and
	/// throws for non-nullable value types.
	/// </summary>
	public class DelegateCmd<T> : DelegateCmdBase
	{
		protected Action<T> Action { get; }

		public DelegateCmd(Action<T> action)
		{
			Action = action ?? throw new ArgumentNullException(nameof(action));
		}
		public override bool CanExecute(object parameter)
		{
			// Null is accepted in addition to instances of T.
			return parameter == null || parameter is T;
		}
		public override void Execute(object parameter)
		{
			Action((T)parameter);
		}
	}
	/// <summary>
	/// Adds a per-parameter condition on top of the type check.
	/// </summary>
	public class ConditionalDelegateCmd<T> : DelegateCmd<T>
	{
		private readonly Func<T, bool> condition;

		public ConditionalDelegateCmd(Action<T> action, Func<T, bool> condition) : base(action)
		{
			this.condition = condition ?? throw new ArgumentNullException(nameof(condition));
		}

		/// <inheritdoc />
		public override bool CanExecute(object parameter)
		{
			// The cast runs only after the type check succeeds, so a parameter of the wrong type
			// yields false instead of throwing.
			return base.CanExecute(parameter) && (parameter != null || default(T) == null) && condition((T)parameter);
		}
	}
}

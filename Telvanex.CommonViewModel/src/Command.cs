using System.Windows.Input;
using Telvanex.ViewModelChangedNotifier;
using Telvanex.ModelChangedNotifier;

namespace Telvanex.CommonViewModel;

/// <summary>
/// A command that can be executed and determines whether it can be executed.
/// </summary>
public class Command : BaseViewModel, ICommand
{
    /// <summary>
    /// The backing field for the boolean property that determines whether the command can be executed.
    /// </summary>
    private ViewModelRule<bool>? _canExecute;

    /// <summary>
    /// The backing field for the action to be executed.
    /// </summary>
    private readonly Action _execute;

    /// <summary>
    /// Occurs when the ability of the command to execute changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    private void InitializePropertyCanExecute(Func<bool> canExecute)
    {
        // The rule is given this command as its owner and the name CanExecuteValue.
        _canExecute = new ViewModelRule<bool>(this, nameof(CanExecuteValue), canExecute);
        // Every change of the rule's value is passed on as CanExecuteChanged, so bound controls
        // query CanExecute again and enable or disable themselves.
        _canExecute.ValueChanged += (_, _) => OnCanExecuteChanged();
    }

    /// <summary>
    /// Gets a value indicating whether the command can be executed.
    /// </summary>
    private bool CanExecuteValue => _canExecute!.Get();

    /// <summary>
    /// Initializes a new instance of the <see cref="Command"/> class.
    /// </summary>
    /// <param name="canExecute">The function that determines whether the command can be executed.</param>
    /// <param name="execute">The action to be executed.</param>
    public Command(
        Func<bool> canExecute,
        Action execute)
    {
        // This must run in the constructor, because CanExecuteValue dereferences _canExecute with
        // "!" and would throw while it is still null.
        InitializePropertyCanExecute(canExecute);
        _execute = execute;
    }

    /// <summary>
    /// Determines whether the command can be executed in its current state.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    /// <returns><c>true</c> if this command can be executed; otherwise, <c>false</c>.</returns>
    public bool CanExecute(object? parameter)
    {
        // The parameter is ignored, so only the canExecute function decides.
        return CanExecuteValue;
    }

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="parameter">The parameter.</param>
    public void Execute(object? parameter)
    {
        // CanExecute is not checked here, so a direct call runs the action even while the rule is
        // false.
        _execute.Invoke();
    }

    /// <summary>
    /// Called when the can execute changes.
    /// </summary>
    public virtual void OnCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/*
 * Adapts a plain ICommand to WPF command routing: each wrapper is a RoutedCommand bound on the
 * given element, and its handlers forward execute and can-execute queries to the wrapped command.
 * WrapCommand is the only way to create one, and the constructor adds the binding itself, so the
 * element's CommandBindings keep the wrapper alive.
 */
using System.Windows;
using System.Windows.Input;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// converts ICommand into RoutedCommand on target element
    /// </summary>
    class RoutedCommandWrapper : RoutedCommand {
        private RoutedCommandWrapper(ICommand command, UIElement target) {
            this.command = command;
            target.CommandBindings.Add(
                new CommandBinding(
                    this,
                    ExecuteHandler,
                    CanExecuteHandler));
        }
        public static RoutedCommandWrapper WrapCommand(ICommand command, UIElement target) {
            return new RoutedCommandWrapper(command, target);
        }

        private readonly ICommand command;

        #region handlers

        private void ExecuteHandler(object sender, ExecutedRoutedEventArgs e) {
            // Skips events already handled or raised for another command, so each binding forwards
            // only its own wrapper's requests.
            if (e.Handled || e.Command != this) {
                return;
            }
            command.Execute(e.Parameter);
            e.Handled = true;
        }

        private void CanExecuteHandler(object sender, CanExecuteRoutedEventArgs e) {
            if (e.Handled || e.Command != this) {
                return;
            }
            e.ContinueRouting = false;
            e.CanExecute = command.CanExecute(e.Parameter);
        }

        #endregion handlers
    }
}

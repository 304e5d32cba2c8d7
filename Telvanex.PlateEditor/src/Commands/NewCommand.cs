/*
 * Creates a new plate named "my plate" and hands it to PlateCreated subscribers; DialogExecute
 * runs the same path and always returns true, so a wrapping dialog closes at once.
 */
using System.Windows;
using System.Windows.Input;
using Telvanex.Base.Commands;
using Telvanex.PlateEditor.Controls;
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Commands {
    internal class NewCommand : RoutedCommand, IDialogCommand {
        public event System.EventHandler<PlateOpenedEventArgs> PlateCreated;

        /// <inheritdoc/>
        public bool CanExecute(object parameter) {
            return true;
        }

        /// <inheritdoc/>
        public bool DialogExecute(object parameter) {
            Execute(parameter);
            return true;
        }

        /// <inheritdoc/>
        public void Execute(object parameter) {
            // No plate is built when nothing subscribes to PlateCreated.
            if (PlateCreated != null) {
                UserPlate plate = new UserPlate("my plate");
                this.PlateCreated?.Invoke(this, new PlateOpenedEventArgs(plate));
            }
        }
    }
}

/*
 * Carries the plate from an open or create command; null when no plate was obtained.
 */
using System;
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Commands {

    internal class PlateOpenedEventArgs : EventArgs {
        public PlateOpenedEventArgs(UserPlate plate) {
            this.OpenedPlate = plate;
        }

        public UserPlate OpenedPlate { get; }
    }
}

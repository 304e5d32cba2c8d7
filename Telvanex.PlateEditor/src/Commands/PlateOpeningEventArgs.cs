/*
 * Setting Cancel in a PlateOpening handler stops the open before any file dialog appears.
 */
using System;
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Commands {

    internal class PlateOpeningEventArgs : EventArgs {

        public bool Cancel { get; set; }
    }
}

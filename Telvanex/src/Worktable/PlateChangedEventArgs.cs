/*
 * Immutable event data naming which plate location changed and the plate now there, raised by
 * Worktable's plate setters.
 */
using System;
using Telvanex.Base.Plates;

namespace Telvanex.Worktable
{
    public class PlateChangedEventArgs : EventArgs
    {
        public PlateChangedEventArgs(PlateLocation location, IPlate plate)
        {
            Location = location;
            Plate = plate;
        }

        public PlateLocation Location { get; }

        public IPlate Plate { get; }
    }
}

/*
 * Reports the phase types a builder offers, creates a phase from a chosen descriptor, and returns
 * a WPF element summarizing a given list of phases.
 */
using System.Collections.Generic;
using System.Windows;
using Telvanex.Shared.Spectroscopy;

namespace Telvanex.Shared.Spectroscopy {
    public interface ISpectroscopyBuilder {  

        IEnumerable<SpectroscopyPhaseDescriptor> GetPhaseTypes();

        ISpectroscopyPhase BuildInstance(SpectroscopyPhaseDescriptor desc);

        string Name { get; }
        
        UIElement GetGraphicalSummary(IEnumerable<ISpectroscopyPhase> items);
    }
}

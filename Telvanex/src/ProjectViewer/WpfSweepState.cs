/*
 * Snapshot for the sweep plotter: base UI state plus sweep contents, parameters and properties.
 * Its newContents hides the base field, and newParameters is replaced after a refit.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Telvanex.ProjectViewer
{ 
    public class WpfSweepState: WpfBaseState
    {
        protected internal IList<SweepPlotContent> newContents;
        public ComputableParameters newParameters;
        public ICantileverProperties newProperties;
        public WpfSweepState(WpfBaseState wpfbasestate, IList<SweepPlotContent> newcontents, ComputableParameters newparameters, ICantileverProperties newproperties) : base(wpfbasestate)
        {
            newContents = newcontents;
            newParameters = newparameters;
            newProperties = newproperties;
        }
    }
}

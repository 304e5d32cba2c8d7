/*
 * Snapshot classes that carry the plot UI state into queued work. The base class holds the view
 * state; the curve subclass adds curve contents, parameters, domain and shape.
 */
using System.Collections.Generic;
using System.Windows;

namespace Telvanex.ProjectViewer
{

    public class WpfBaseState
    {
        protected internal bool compactMode;
        protected internal IList<PlotContent> newContents;
        protected internal IList<CoordSysInfo> newCoordSys;
        protected internal List<StaticInfo> staticInfo;
        protected internal Point mousePos;
        protected internal ZoomOrientation zoomDirection;
        protected internal Point clickPos;
        protected internal Point mouseDisplacement;

        public WpfBaseState(bool compactmode, IList<PlotContent> newcontents, IList<CoordSysInfo> newcoordsys, List<StaticInfo> staticinfo, ZoomOrientation zoomdirection, Point mousepos, Point clickpos, Point mousedisplacement)
        {
            compactMode = compactmode;
            newContents = newcontents;
            newCoordSys = newcoordsys;
            staticInfo = staticinfo;
            zoomDirection = zoomdirection;
            mousePos = mousepos;
            clickPos = clickpos;
            mouseDisplacement = mousedisplacement;
        }
        /// <summary>
        /// The copy is shallow: lists and infos are shared with the source, and only the value
        /// fields and Points are copied.
        /// </summary>
        public WpfBaseState(WpfBaseState other)
        {
            this.compactMode = other.compactMode;
            this.newContents = other.newContents;
            this.newCoordSys = other.newCoordSys;
            this.staticInfo = other.staticInfo;
            this.zoomDirection = other.zoomDirection;
            this.mousePos = other.mousePos;
            this.clickPos = other.clickPos;
            this.mouseDisplacement = other.mouseDisplacement;
        }
    }

    public class WpfCurveState : WpfBaseState
    {
        /// <summary>
        /// This field hides the base newContents; code that reads it through a WpfBaseState
        /// reference sees the base field, which the copy constructor filled from basestate.
        /// </summary>
        protected internal IList<CurvePlotContent> newContents;
        protected internal ComputableParameters newParameters;
        protected internal PlotDomains plotDomain;
        protected internal PlotShapes newShape;


        public WpfCurveState(WpfBaseState basestate, IList<CurvePlotContent> newcontents, ComputableParameters newparameters, PlotDomains plotdomain, PlotShapes currentshape) : base(basestate)
        {
            newContents = newcontents;
            newParameters = newparameters;
            plotDomain = plotdomain;
            newShape = currentshape;
        }
    }
}

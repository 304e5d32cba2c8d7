/*
 * Exposes a temperature controller's readings and the data for its chart to a WPF view. Readings
 * arrive through the grabber's GrabbedValues event. They are averaged over the last seven samples
 * and published as CurrentTemperature and PowerPercentage, and a bad reading switches the status
 * to ERROR and empties the averaging queues. Chart data enters through AddAtCurves, which appends
 * points, refreshes text, recomputes each coordinate system's ranges, rescales points and updates
 * rulers under the model's sync lock. It then slides the time window and republishes OscInfo.
 * UpdateDisplayedCurves pushes visibility choices from OscInfo back into the shared
 * OscilloscopeModel, which holds all chart state.
 */
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.ProjectViewer;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Telvanex.Tools
{
    public class TemperatureControllerToolVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared chart model that holds the curves, coordinate systems, rulers and time window;
        /// its synchObj guards the point additions done in AddAtCurves.
        /// </summary>
        private OscilloscopeModel temperatureConOscModel;
        /// <summary>
        /// The queues are created before the handler is attached, so an early reading finds them.
        /// The final OscInfo assignment also raises the MenuInfo notification, because the count
        /// goes from null to zero.
        /// </summary>
        public TemperatureControllerToolVM(TemperatureGrabber tempGrabber, OscilloscopeModel tempContOscilloscopeModel)
        {
            QueuedTemperatureValues = new LimitedQueue<float>(QUENEUED_TEMPERATURE_VALUES_LIMIT);
            QueuedPowerPercentageValues = new LimitedQueue<float>(QUENEUED_PERCENTAGE_VALUES_LIMIT);

            TemperatureGrabber = tempGrabber;
            temperatureConOscModel = tempContOscilloscopeModel;
            this.TemperatureGrabber.GrabbedValues += TemperatureGrabber_GrabbedValues;
            this.OscInfo = new List<OscillationInfo>();
        }

        /// <summary>
        /// Display captions for each zoom factor, shared by all instances and exposed read-only
        /// through ZoomCaptions.
        /// </summary>
        private static readonly Dictionary<OscillatorZoomFactor, string> zoomCaptions =
               new()
               {
            { OscillatorZoomFactor.Auto, "auto" },
            { OscillatorZoomFactor.X1, "x1" },
            { OscillatorZoomFactor.X2, "x2" },
            { OscillatorZoomFactor.X5, "x5" },
            { OscillatorZoomFactor.X10, "x10" },
            { OscillatorZoomFactor.X20, "x20" },
            { OscillatorZoomFactor.X50, "x50" },
               };
        public Dictionary<OscillatorZoomFactor, string> ZoomCaptions
        {
            get => zoomCaptions;
        }

        /// <summary>
        /// Zoom for left-side coordinate systems. Setting it raises no notification; the new value
        /// takes effect the next time UpdateOscillatorRanges recomputes the Y ranges.
        /// </summary>
        public OscillatorZoomFactor LeftZoom
        {
            get;
            set;
        }

        /// <summary>
        /// Zoom for right-side coordinate systems, read in the same way as LeftZoom.
        /// </summary>
        public OscillatorZoomFactor RightZoom
        {
            get;
            set;
        }

        public double AllowedMaxTempCelsius
        {
            get => TemperatureGrabber.AllowedMaxTemp;
        }

        public double AllowedMinTempCelsious
        {
            get => TemperatureGrabber.AllowedMinTemp;
        }

        private List<OscillationInfo> oscInfo;

        public List<OscillationInfo> OscInfo
        {
            get => oscInfo;
            set
            {
                // The menu is read again only when the curves came or went, not on every batch.
                bool curvesChanged = oscInfo?.Count != value?.Count;
                oscInfo = value;
                NotifyPropertyChanged("OscInfo");
                if (curvesChanged)
                {
                    NotifyPropertyChanged(nameof(MenuInfo));
                }
            }
        }

        public List<OscCoordSys> LeftData
        {
            get
            {
                // While the chart is narrower than 300 units no side rulers are offered, and an
                // empty list is returned rather than null.
                if (this.temperatureConOscModel.ActualWidth < 300)
                {
                    return new List<OscCoordSys>();
                }

                if (temperatureConOscModel.leftRulers == null)
                {
                    return new List<OscCoordSys>();
                }

                // Only visible coordinate systems get a ruler. The filtered copy is rebuilt on
                // every read, so the view sees changes only when LeftData is notified.
                return temperatureConOscModel.leftRulers.Where(x => x.IsVisible).ToList();
            }
        }

        public List<OscCoordSys> RightData
        {
            get
            {
                if (this.temperatureConOscModel.ActualWidth < 300)
                {
                    return new List<OscCoordSys>();
                }

                if (temperatureConOscModel.rightRulers == null)
                {
                    return new List<OscCoordSys>();
                }

                return temperatureConOscModel.rightRulers.Where(x => x.IsVisible).ToList();
            }
        }
        public List<RulersInfo> BottomData
        {
            get
            {
                // The bottom ruler needs at least 100 units of height. Unlike the side lists, it
                // is returned as the model's own list, not a filtered copy.
                if (this.temperatureConOscModel.ActualHeight < 100)
                {
                    return new List<RulersInfo>();
                }

                if (temperatureConOscModel.bottomRulers == null)
                {
                    return new List<RulersInfo>();
                }

                return temperatureConOscModel.bottomRulers;
            }
        }

        public List<OscillationInfo> MenuInfo
        {
            // Falls back to an empty list when OscInfo is null.
            get => OscInfo ?? new List<OscillationInfo>();
        }

        /// <summary> List of the oscillator's text information</summary>
        public List<OscTextualSummary> DynOscTextInfo
        {
            get => temperatureConOscModel.dynOscTextInfo;
            private set
            {
                // The list lives in the model, not here, so the getter reflects whatever the model
                // currently holds.
                temperatureConOscModel.dynOscTextInfo = value;
                NotifyPropertyChanged("DynOscTextInfo");
            }
        }

        public void CheckAndSetTemperatureControl()
        {
            // Reads the device's mode and writes it through the TemperatureControl setter, which
            // also re-issues the matching on or off command.
            TemperatureControl = TemperatureGrabber.IsControlModeActive();
        }

        public bool TemperatureControl
        {
            get
            {
                return temperatureControl;
            }
            set
            {
                // The requested state is sent to the grabber, but the stored value is read back
                // from the device afterwards. If control does not become active, the property
                // stays false and the notification tells the view so.
                if (value)
                {
                    TemperatureGrabber.TurnTemperatureControlOn();
                }
                else
                {
                    TemperatureGrabber.TurnTemperatureControlOff();
                }
                temperatureControl = TemperatureGrabber.IsControlModeActive();

                NotifyPropertyChanged("TemperatureControl");
            }
        }

        private void TemperatureGrabber_GrabbedValues(float temperature, float percentageOfUsedPower)
        {
            // A reading below 1 or NaN is taken as a fault. Both displays become NaN, the status
            // becomes ERROR, and both queues are emptied so averaging restarts from fresh samples
            // once readings recover.
            if (temperature < 1 || float.IsNaN(temperature))
            {
                this.CurrentTemperature = Double.NaN;
                this.PowerPercentage = float.NaN;
                this.ControllerStatus = "ERROR";
                this.QueuedTemperatureValues.ClearLimitedQueue();
                this.QueuedPowerPercentageValues.ClearLimitedQueue();

            }
            else
            {
                // Each queue holds at most seven samples and drops the oldest past that limit. The
                // displayed values are the mean of what is queued: for example, 20, 22 and 24
                // after a reset give 22.
                this.QueuedTemperatureValues.EnqueueAndDequeueIfLimitIsPassed(temperature);
                this.QueuedPowerPercentageValues.EnqueueAndDequeueIfLimitIsPassed(percentageOfUsedPower);
                this.CurrentTemperature = QueuedTemperatureValues.GetNormalQueue().Average();
                this.PowerPercentage = QueuedPowerPercentageValues.GetNormalQueue().Average();
                this.ControllerStatus = "OK";
            }
        }

        private TemperatureGrabber TemperatureGrabber { get; set; }
        private LimitedQueue<float> QueuedTemperatureValues { get; set; }
        private LimitedQueue<float> QueuedPowerPercentageValues { get; set; }

        /// <summary>
        /// These values stand as NaN and ERROR until the first valid reading arrives.
        /// </summary>
        double currentTemperature = Double.NaN;
        string controllerStatus = "ERROR";
        float powerPercentage = float.NaN;

        public double CurrentTemperature
        {
            get
            {
                return currentTemperature;
            }
            set
            {
                currentTemperature = value;
                NotifyPropertyChanged("CurrentTemperature");
            }
        }

        public string ControllerStatus 
        { 
            get
            {
                return controllerStatus;
            }
            set
            {
                controllerStatus = value; 
                NotifyPropertyChanged("ControllerStatus"); 
            }
        }

        public bool IsTCPresent
        {
            get
            {
                return this.TemperatureGrabber.IsTemperatureControllerInitialized;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public float PowerPercentage
        {
            get
            {
                return powerPercentage;
            }
            set
            {
                powerPercentage = value;
                NotifyPropertyChanged("PowerPercentage");
            }
        }

        /// <summary>
        /// The backing field only caches the last value read; the getter asks the grabber every
        /// time.
        /// </summary>
        private float temperatureSetpointCelsius;

        public float TemperatureSetpointCelsius
        {
            get
            {
                temperatureSetpointCelsius = TemperatureGrabber.GetTemperatureSetpoint();
                return temperatureSetpointCelsius;
            }
            set
            {
                // A notification is raised only when the grabber accepts the new setpoint; a
                // rejected value raises none.
                if (TemperatureGrabber.SetTemperatureSetpoint(value))
                {
                    NotifyPropertyChanged("TemperatureSetpointCelsius");
                }
            }
        }

        bool temperatureControl = false;

        /// <summary>
        /// With no argument, the caller's member name is used; the callers here all pass names
        /// explicitly.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Callback handed to the model's UpdateOscillatorText, so that new text goes through the
        /// notifying setter.
        /// </summary>
        private void updateDynOscTextInfo(List<OscTextualSummary> items)
        {
            DynOscTextInfo = items;
        }

        public void AddAtCurves(IEnumerable<Tuple<string, double>> values)
        {
            // Point additions, text updates and range or rescale work run under the model's
            // synchObj, so they cannot interleave with other holders of that lock.
            lock (temperatureConOscModel.synchObj)
            {
                //Put values to point stream
                temperatureConOscModel.AddValuesToPointStreams(values);
                temperatureConOscModel.UpdateOscillatorText(updateDynOscTextInfo, values);                
                // Raises a notification under the method's own name, which listeners can take as a
                // signal that new points arrived.
                NotifyPropertyChanged("AddAtCurves");
                UpdateOscillatorRanges();                
            }
            // Outside the lock, both ends of the time window move forward by 1 / SampFreq, so its
            // width stays the same.
            temperatureConOscModel.timeRange = new Interval(temperatureConOscModel.timeRange.Min + 1 / temperatureConOscModel.SampFreq, temperatureConOscModel.timeRange.Max + 1 / temperatureConOscModel.SampFreq);
            // A fresh copy of dynOscInfo is assigned so that OscInfo's setter runs; the menu
            // refreshes only if the curve count changed.
            OscInfo = new List<OscillationInfo>(temperatureConOscModel.dynOscInfo);
        }
        /// <summary>update the displayed curves by using DynOscInfo, which contains all curves to be displayed</summary>
        private void UpdateOscillatorRanges()
        {
            // For each coordinate system, every point stream that has points and whose handle
            // belongs to it recomputes that system's X and Y ranges. With several such streams,
            // the ranges are recomputed once per stream.
            foreach (OscCoordSys coordsys in temperatureConOscModel.coordSystems)
            {
                //Only call the PointStreams associated with one coord sys
                foreach (var pointstream in
                    temperatureConOscModel.sources.Where(
                        x => x.rawPoints.Any() && coordsys.Handles.Contains(x.curveHandle)))
                {
                    // The zoom applied depends on which side the coordinate system is drawn on.
                    OscillatorZoomFactor zoom = coordsys.WhichSide == GraphSide.Left ? LeftZoom : RightZoom;

                    coordsys.PlottedXRange = temperatureConOscModel.CalculateXRange(coordsys);
                    coordsys.PlottedYRange = temperatureConOscModel.CalculateYRange(coordsys, zoom);
                    // A zero or NaN Y range stops the update with an InvalidOperationException
                    // thrown inside AddAtCurves' lock block; the lock is released as the exception
                    // leaves it.
                    if (coordsys.PlottedYRange.Range == 0)
                    {
                        throw new InvalidOperationException("Null range in oscillator");
                    }

                    if (coordsys.PlottedYRange.Range.Equals(Double.NaN))
                    {
                        throw new InvalidOperationException("Invalid range in oscillator");
                    }

                    // Single requires exactly one OscillationInfo per curve handle in dynOscInfo;
                    // if there is none or more than one, it throws.
                    Rescale(pointstream, coordsys, temperatureConOscModel.dynOscInfo.Single(x => x.Handle == pointstream.curveHandle));

                }
            }
        }
        private void Rescale(PointStream pointstream, OscCoordSys coordSys, OscillationInfo oscinfo)
        {
            // The scaled points are stored in the curve's rendering info, and the rulers for this
            // system are then refreshed.
            oscinfo.RenderingInfo.pointsToBeRendered = temperatureConOscModel.Scale(pointstream.rawPoints, coordSys.PlottedXRange, coordSys.PlottedYRange);
            UpdateRulers(coordSys);
        }

        private void UpdateRulers(OscCoordSys coordsys)
        {
            // Rulers are matched by Name. A new name is appended and announced through LeftData. A
            // known name has its existing entry's Y range and scale factor updated in place, with
            // no notification.
            if (coordsys.WhichSide == GraphSide.Left)
            {
                if (!temperatureConOscModel.leftRulers.Any(x => x.Name == coordsys.Name))
                {
                    temperatureConOscModel.leftRulers.Add(coordsys);
                    NotifyPropertyChanged("LeftData");
                }
                else
                {
                    var selected = temperatureConOscModel.leftRulers.Single(x => x.Name == coordsys.Name);
                    selected.UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
                }
            }

            if (coordsys.WhichSide == GraphSide.Right)
            {
                if (!temperatureConOscModel.rightRulers.Any(x => x.Name == coordsys.Name))
                {
                    temperatureConOscModel.rightRulers.Add(coordsys);
                    NotifyPropertyChanged("RightData");
                }
                else
                {
                    var selected = temperatureConOscModel.rightRulers.Single(x => x.Name == coordsys.Name);
                    selected.UpdateRangeY(coordsys.PlottedYRange, coordsys.scalingFactorY);
                }
            }

            //Display the rulers
            if (temperatureConOscModel.bottomRulers == null || !temperatureConOscModel.bottomRulers.Any())
            {
                temperatureConOscModel.bottomRulers = [coordsys];
                NotifyPropertyChanged("BottomData");
            }
            // Single throws if bottomRulers holds more than one entry.
            temperatureConOscModel.bottomRulers.Single().UpdateRangeX(new Interval(
                (-temperatureConOscModel.displayedTime), 0), 1);
        }

        /// <summary> Update the selected curves</summary>
        internal void UpdateDisplayedCurves()
        {
            // Visibility is copied by position, so OscInfo must be in the same order as dynOscInfo
            // and no longer than it.
            for (int i = 0; i < OscInfo.Count; i++)
            {
                temperatureConOscModel.dynOscInfo[i].IsVisible = OscInfo[i].IsVisible;
            }

            foreach (OscCoordSys coordsys in temperatureConOscModel.coordSystems)
            {
                // A coordinate system is shown when at least one of its curves is visible. Its
                // rulers are then refreshed, which adds it to the side list if it is new.
                coordsys.IsVisible = temperatureConOscModel.dynOscInfo
                    .Where(x => coordsys.Handles.Contains(x.Handle))
                    .Any(x => x.IsVisible);

                UpdateRulers(coordsys);
            }
        }

        #region const
        /// <summary>
        /// Both queues average over the last seven valid readings.
        /// </summary>
        private const int QUENEUED_TEMPERATURE_VALUES_LIMIT = 7;
        private const int QUENEUED_PERCENTAGE_VALUES_LIMIT = 7;
        #endregion
    }
}

/*
 * Feeds temperature controller readings into an oscilloscope plot from a thread pool worker
 * started in the constructor. On each pass the loop reads the view model's current temperature and
 * power percentage. It forwards the non-NaN readings to the view model's curves under the keys "t"
 * and "p", then sleeps for one sample period. On the first pass that finds a controller, it
 * registers the two curves on the shared model, taking their colours from the tool's resources.
 * Dispose clears the polling flag, so the loop ends after its current sleep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Telvanex.Base.Resources;
using Telvanex.Controls;
using Telvanex.InstrumentController;
using Telvanex.ProjectViewer;

namespace Telvanex.Tools
{
    public class TemperatureControllerFeed : IDisposable
    {
        #region private fields

        private bool pollData;

        private readonly TemperatureControllerToolVM vm;
        private readonly TemperatureControllerTool tool;
        private readonly OscilloscopeModel osciloscopeModel;
        /// <summary>
        /// Fixed plot ranges: the temperature curve spans 20 to 45 and the power curve spans 0 to
        /// 100.
        /// </summary>
        private readonly double AllowedMinPercentage = 0;
        private readonly double AllowedMaxTemp = 45;
        private readonly double AllowedMinTemp = 20;
        private readonly double AllowedMaxPercentage = 100;

        #endregion

        public TemperatureControllerFeed(TemperatureControllerTool tool, TemperatureControllerToolVM toolVM, OscilloscopeModel oscilloscopeModel)
        {
            osciloscopeModel = oscilloscopeModel;
            vm = toolVM;
            this.tool = tool;
            pollData = true;
            ThreadPool.QueueUserWorkItem(UpdateLoop);
        }
        /// <summary>
        /// Converts a colour resource to HSV by parsing its text form as #AARRGGBB. The resource
        /// must not be null, and its ToString must give that nine-character layout, or ToString,
        /// Substring or Convert throws. For #FF3366CC, R is 51, G is 102 and B is 204. Saturation
        /// is then (1 - 51/204) * 100 = 75, value is 204/255 * 100 = 80, and hue is 220. Alpha is
        /// parsed but does not affect the result.
        /// </summary>
        public static HSVColor GetHSV(object o)
        {
            
            string s = o.ToString();

            int Alpha = Convert.ToInt32(s.Substring(1, 2), 16);
            int Red = Convert.ToInt32(s.Substring(3, 2), 16);
            int Green = Convert.ToInt32(s.Substring(5, 2), 16);
            int Blue = Convert.ToInt32(s.Substring(7, 2), 16);

            var color = System.Drawing.Color.FromArgb(Alpha,Red,Green,Blue); 
            
            HSVColor retVal = new HSVColor();

            var max = Math.Max(color.R, Math.Max(color.G, color.B));
            var min = Math.Min(color.R, Math.Min(color.G, color.B));

            // GetHue gives degrees from 0 to 360; converting to int keeps whole degrees only.
            retVal.hue = Convert.ToInt32(Math.Round(color.GetHue(), 2));
            retVal.saturation = (max == 0 ? 0 : 1d - (1d* min / max)) * 100;
            retVal.saturation = Math.Round(retVal.saturation, 2);
            retVal.value = Math.Round(max / 255d * 100,2);

            return retVal;
        }
        private void UpdateLoop(object? o)
        {
            bool firstPassDone = false;
            while (pollData)
            {
                List<Tuple<string, double>> retValues = new List<Tuple<string, double>>();
                if (vm.IsTCPresent)
                {
                    // Curves are added only on the first pass that finds the controller present, and
                    // only if the shared model has none yet. The flag on the model stops a second
                    // feed adding them again.
                    if (!firstPassDone && !this.osciloscopeModel.areCurvesAdded)
                    {
                        // TryFindResource has to run on the UI thread that owns the tool, so this
                        // worker goes through Dispatcher.Invoke.
                        HSVColor temperatureColor = tool.Dispatcher.Invoke(() => GetHSV(tool.TryFindResource("PlotLine4")));
                        PlotInput input = new PlotInput(PlotterStrings.Unit_s, "°C", "Temperature", "Measured temperature [°C]", "t", new HSVColor(temperatureColor.hue, temperatureColor.saturation, temperatureColor.value), true, RenderingTypes.Lines);
                        this.osciloscopeModel.AddCurve(input, 1, AllowedMinTemp * 1, AllowedMaxTemp * 1);
                        
                        HSVColor powerColor = tool.Dispatcher.Invoke(() => GetHSV(tool.TryFindResource("PlotLine3")));
                        input = new PlotInput(PlotterStrings.Unit_s, "%", "Percentage", "Used percentage of power [μA]", "p", new HSVColor(powerColor.hue, powerColor.saturation, powerColor.value), true, RenderingTypes.Lines);
                        this.osciloscopeModel.AddCurve(input, 1, AllowedMinPercentage * 1, AllowedMaxPercentage * 1);
                        
                        this.osciloscopeModel.areCurvesAdded = true;
                    }
                    firstPassDone = true;
                    var reading = vm.CurrentTemperature;
                    if (!double.IsNaN(reading)) { retValues.Add(Tuple.Create("t", reading)); }

                    reading = vm.PowerPercentage;
                    if (!double.IsNaN(reading)) { retValues.Add(Tuple.Create("p", reading)); }

                }
                // Add to curves
                if (retValues.Any())
                {
                    vm.AddAtCurves(retValues);
                }

                // The sleep length is one sample period in milliseconds, for example 250 ms when
                // SampFreq is 4. SampFreq is read on every pass, so a rate change takes effect at
                // the next sleep.
                Thread.Sleep((int)(1000.0 / osciloscopeModel.SampFreq));
            }
        }

        public void Dispose()
        {
            pollData = false;
        }

    }
}

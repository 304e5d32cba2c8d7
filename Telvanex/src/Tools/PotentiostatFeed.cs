/*
 * Polls a potentiostat view model on a thread-pool thread and forwards its potential and current
 * readings as curve samples. The first pass that finds the instrument present registers a volt
 * curve with handle "l" and a microampere curve with handle "c" on the shared OscilloscopeModel,
 * unless its areCurvesAdded flag is already set. Each pass then sends the non-NaN readings to the
 * view model and sleeps one sample period. Dispose clears the polling flag, so the loop ends after
 * its current pass.
 */
using Telvanex.ProjectViewer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Telvanex.Tools
{
    public class PotentiostatFeed : IDisposable
    {
        bool pollData;
        private readonly PotentiostatToolVM toolVM;
        PotentiostatTool tool;
        private readonly OscilloscopeModel osciloscopeModel;
        /// <summary>
        /// These bounds become the min and max given to AddCurve for potential and current.
        /// </summary>
        private readonly double AllowedMaxVoltage = 0.5;
        private readonly double AllowedMinVoltage = -1.5;
        private readonly double AllowedMaxCurrent = 20000;
        private readonly double AllowedMinCurrent = -20000;
        public PotentiostatFeed(PotentiostatToolVM toolVM, PotentiostatTool tool, OscilloscopeModel oscillatorModel) 
        {
            osciloscopeModel = oscillatorModel;
            this.toolVM = toolVM;
            this.tool = tool;
            pollData = true;
            System.Threading.ThreadPool.QueueUserWorkItem(this.UpdateLoop);
        }

        /// <summary>
        /// Expects text of the form #AARRGGBB, and alpha does not appear in the result. For
        /// #FF336699, which is (51, 102, 153), the hue is 210, the saturation is 1 - 51 / 153 =
        /// 66.67 % and the value is 153 / 255 = 60 %.
        /// </summary>
        public static HSVColor GetHSV(object o)
        {
            string input = o.ToString();
            int a = Convert.ToInt32(input.Substring(1, 2), 16);
            int r = Convert.ToInt32(input.Substring(3, 2), 16);
            int g = Convert.ToInt32(input.Substring(5, 2), 16);
            int b = Convert.ToInt32(input.Substring(7, 2), 16);
            var color = System.Drawing.Color.FromArgb(a, r, g, b);
            var result = new HSVColor();


            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            result.hue = Convert.ToInt32(Math.Round(color.GetHue(), 2));
            result.saturation = (max == 0) ? 0 : 1d - (1d * min / max);
            result.saturation = Math.Round(result.saturation * 100, 2); // saturation in percent

            result.value = Math.Round(((double)max / 255) * 100, 2);

            return result;

        }

        private void UpdateLoop(object o) 
        {
            // Together with areCurvesAdded, this keeps registration to one attempt per feed.
            bool firstPassDone = false;
            while (this.pollData)
            {
                var values = new List<Tuple<string, double>>();
                if (toolVM.IsPotentiostatPresent)
                {
                    // Curves are registered only on the first pass that finds the potentiostat
                    // present.
                    if (!firstPassDone && !this.osciloscopeModel.areCurvesAdded)
                    {

                        // The resource lookup goes through the dispatcher because this loop runs
                        // off the UI thread, and WPF elements belong to the thread that created
                        // them.
                        var potcolor = tool.Dispatcher.Invoke(() => GetHSV(tool.TryFindResource("PlotLine4")));
                        var plotinput = new PlotInput(PlotterStrings.Unit_s, "V", "Potential", "Measured potential [V]", "l", new HSVColor(potcolor.hue, potcolor.saturation, potcolor.value), true, RenderingTypes.Lines);
                        int scalingFactor = 1;
                        osciloscopeModel.AddCurve(plotinput, scalingFactor, this.AllowedMinVoltage * scalingFactor, this.AllowedMaxVoltage * scalingFactor);

                        potcolor = tool.Dispatcher.Invoke(() => GetHSV(tool.TryFindResource("PlotLine3")));
                        plotinput = new PlotInput(PlotterStrings.Unit_s, "μA", "Current", "Measured Current [μA]", "c", new HSVColor(potcolor.hue, potcolor.saturation, potcolor.value), true, RenderingTypes.Lines);
                        scalingFactor = 1;
                        osciloscopeModel.AddCurve(plotinput, scalingFactor, this.AllowedMinCurrent * scalingFactor, this.AllowedMaxCurrent * scalingFactor);
                        this.osciloscopeModel.areCurvesAdded = true;
                    }
                    firstPassDone = true;

                    double value = toolVM.PotentialForReading;
                    if (!double.IsNaN(value))
                    {
                        // The tuple keys are the handles registered above.
                        values.Add(Tuple.Create("l", value));
                    }
                    value = toolVM.Current;
                    if (!double.IsNaN(value))
                    {
                        values.Add(Tuple.Create("c", value));
                    }
                }

                if (values.Any())
                {
                    this.toolVM.AddAtCurves(values);
                }

                // The period is truncated to whole milliseconds: 10 Hz sleeps 100 ms, and 3 Hz
                // sleeps 333 ms.
                Thread.Sleep((int)(1000 / this.osciloscopeModel.SampFreq));
            }
        }

        public void Dispose()
        {
            this.pollData = false;
        }
    }
}

/*
 * Samples the device manager on a thread-pool loop and pushes the latest deflection and pressure
 * readings to an oscillator control until disposed. When the bot becomes ready and the shared
 * model has no curves yet, the loop registers a deflection curve and a pressure curve. It takes
 * their colours from the control's resources on the control's UI thread. Each pass collects
 * readings tagged "d" and "p", matching the curve keys, then sleeps for one sample period taken
 * from the model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Telvanex.Devices;
using Telvanex.ProjectViewer;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools
{
    public class OscillatorFeed : IDisposable
    {

        /// <summary>
        /// Read by the loop on each pass; Dispose clears it, and the loop exits after its current
        /// sleep.
        /// </summary>
        private bool pollData;

        private readonly DeviceManager dm;
        private readonly Oscillator oscillator;
        private OscilloscopeModel oscilloscopeModel;
        public OscillatorFeed(DeviceManager dm, Oscillator oscillator,OscilloscopeModel oscilloscopeModel)
        {
            this.dm = dm;
            this.oscillator = oscillator;

            this.oscilloscopeModel = oscilloscopeModel;

            pollData = true;
            ThreadPool.QueueUserWorkItem(UpdateLoop);
        }

        /// <summary>
        /// Parses an #AARRGGBB string from the resource's ToString; e.g. #FFFF8080 gives r 255, g
        /// 128, b 128, so max 255 and min 128. That yields saturation (1 - 128/255) * 100 = 49.8,
        /// value 100 and hue 0.
        /// </summary>
        public static HSVColor GetHSV(Object o)
        {
            // #FFFF8080
            string str = o.ToString();

            int a = Convert.ToInt32(str.Substring(1, 2), 16);
            int r = Convert.ToInt32(str.Substring(3, 2), 16);
            int g = Convert.ToInt32(str.Substring(5, 2), 16);
            int b = Convert.ToInt32(str.Substring(7, 2), 16);

            System.Drawing.Color color = System.Drawing.Color.FromArgb(a, r, g, b);


            HSVColor hsv;

            hsv = new HSVColor();

            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            hsv.hue = Convert.ToInt32(Math.Round(color.GetHue(), 2));
            hsv.saturation = (max == 0) ? 0 : (1d - (1d * min / max)) * 100;
            hsv.saturation = Math.Round(hsv.saturation, 2);
            hsv.value = Math.Round(max / 255d * 100, 2);

            return hsv;
        }


        private void UpdateLoop(object o)
        {
            bool prevBotReady = false;

            while (pollData)
            {
                List<Tuple<string, double>> values = new List<Tuple<string, double>>();

                if (dm.IsBotReady)
                {
                    // Curves are added only on a not-ready-to-ready transition. The model's flag
                    // stops a reopened panel that shares the same model from adding them twice.
                    if (!prevBotReady && !oscilloscopeModel.areCurvesAdded)
                    {

                        // TryFindResource must run on the control's dispatcher because this loop
                        // runs on a thread-pool thread.
                        HSVColor hsv;

                        //DEFLECTION----------------------------
                        hsv = oscillator.Dispatcher.Invoke(() => GetHSV(oscillator.TryFindResource("PlotLine2")));
                        PlotInput plotInput = new PlotInput(PlotterStrings.Unit_s, PlotterStrings.Unit_mV, "Deflection", "Deflection of cantilever", "d",
                            new HSVColor(hsv.hue, hsv.saturation, hsv.value), true, RenderingTypes.Lines);

                        // Deflection values and their range are registered with a scale of 1000,
                        // matching the curve's mV unit.
                        double displayScale = 1 * 1000;
                        oscilloscopeModel.AddCurve(plotInput, displayScale, dm.Bot.DeflectionRange.Min * displayScale, dm.Bot.DeflectionRange.Max * displayScale);

                        //PRESSURE--------------------------------
                        hsv = oscillator.Dispatcher.Invoke(() => GetHSV(oscillator.TryFindResource("PlotLine1")));
                        plotInput = new PlotInput(PlotterStrings.Unit_s, PlotterStrings.Unit_mBar, "Pressure", "Pressure applied", "p", new HSVColor(hsv.hue, hsv.saturation, hsv.value), true, RenderingTypes.Lines);
                        oscilloscopeModel.AddCurve(plotInput, 1, dm.PressureController.PressureRange.Min.ToMillibar(), dm.PressureController.PressureRange.Max.ToMillibar());

                        oscilloscopeModel.areCurvesAdded = true;
                    }

                    // Pressure is read only when the deflection history has values. NaN readings
                    // are skipped, so a pass may send two, one or no points.
                    if (dm.Bot.DeflectionHistory.HasValues)
                    {
                        //DEFLECTION----------------------------
                        double defl = dm.Bot.DeflectionHistory.GetLatestValue();


                        if (!double.IsNaN(defl))
                        {
                            values.Add(Tuple.Create("d", defl));
                        }

                        //PRESSURE------------------------
                        double pressure = dm.PressureController.PressureHistory.GetLatestValue();
                        
                        if (!double.IsNaN(pressure))
                        {
                            values.Add(Tuple.Create("p", pressure));
                        }
                    }
                }

                // Remembered for the transition check on the next pass, which ends with a sleep of
                // 1000 / SampFreq ms, e.g. 20 ms when SampFreq is 50.
                prevBotReady = dm.IsBotReady;

                //add values
                if (values.Any())
                {
                    oscillator.AddAtCurves(values);
                }
                bool pressureDeviceAvailable = dm.IsPressureControllerReady;

                // sample frequency
                Thread.Sleep((int)(1000d / oscilloscopeModel.SampFreq));
            }
        }
        /// <summary>
        /// Only signals the loop to stop; it does not wait for the thread-pool work item to finish.
        /// </summary>
        public void Dispose()
        {
            pollData = false;
        }
    }
}

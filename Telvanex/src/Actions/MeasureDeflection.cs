using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telvanex.Devices;

namespace Telvanex.Actions
{
    /// <summary>
    /// Shows the mean deflection of the probe over one second (internal measurement).
    /// </summary>
    public class MeasureDeflection : ActionBase
    {
        private const int Samples = 20;

        public MeasureDeflection() : base("Measure Deflection")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotIsPresent();
            CurrentState = $"Deflection: {Measure(e.DeviceManager.Bot):F4}";
        }

        /// <summary>
        /// The mean of the deflections the bot reports during one second.
        /// </summary>
        internal static double Measure(Bot bot)
        {
            var values = new List<double>();
            for (int i = 0; i < Samples; i++)
            {
                if (bot.LatestADCValues is Bot.ADCValues adc)
                {
                    values.Add(adc.Deflection);
                }
                Thread.Sleep(1000 / Samples);
            }
            if (values.Count == 0)
            {
                throw new System.InvalidOperationException("The controller reports no deflection.");
            }
            return values.Average();
        }
    }
}

/*
 * BotDriver connects to either a simulated or a real controller, chosen by the static
 * UseSimulatedBackend flag, as soon as it is constructed. It then sets up a ten-entry move log and
 * default sampling rates. The other partial-class files route device calls through the ctrl field
 * created here.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Telvanex.BotInterfaces;
using Telvanex.Shared;
using Telvanex.Shared.Classes;
using Telvanex.Shared.Data;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using log4net;
using Telvanex.PPI;

namespace Telvanex.Drivers
{
	public partial class BotDriver: IDriver, IDisposable
	{
		/// <summary>
		/// This flag is read only in the constructor, so it must be set before a BotDriver is
		/// created; changing it later does not affect existing instances.
		/// </summary>
		public static bool UseSimulatedBackend = false;

		public enum StageAxes { X = 0, Y = 1, Z = 2 }

		public enum AlignerAxes { LaserX, LaserY, Mirror, X = LaserX, Y = LaserY }

		/// <summary>
		/// The queue containing log. 
		/// </summary>
		private FixedSizeQueue<string> movementLogQueue;

		public double ScriptingSamplingFreq { get; private set; }
		public double RawSamplingFreq { get; private set; }
		private readonly IAfmController ctrl;
		private readonly ILog logger;
		private Func<double, Pos3D, CancellationToken?, bool> GoToCenterOfSample;
		private Task updaterTask;

		public BotDriver(Action<Exception> asynchErrorHandler, Func<double, Pos3D, CancellationToken?, bool> goToCenterOfSample)
		{
			this.logger = LogFactory.GetLogger(typeof(BotDriver));
			GoToCenterOfSample = goToCenterOfSample;
			if (UseSimulatedBackend)
				ctrl = new SimulatedController(asynchErrorHandler);
			else
				ctrl = new AfmController(asynchErrorHandler);
			ctrl.Connect();
			movementLogQueue = new FixedSizeQueue<string>(10);

			logger.Debug($"Connected to: {this.ctrl.GetErrInfo()}");
			// These are defaults: EnterScripting and EnterRawSampling replace them with rates read
			// from the controller.
			this.ScriptingSamplingFreq = 1000;
			this.RawSamplingFreq = 300000;
		}
	}
}

/*
 * Runs an optional action repeatedly on a System.Timers timer. The interval is ten seconds unless
 * another is given. A tick is skipped while the previous one is still running, and exceptions from
 * the action are logged. Start and Stop may be called repeatedly; Dispose detaches the handler.
 */
using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Telvanex.Classes
{
	public class ActionPerformerOnInterval : IDisposable
	{
		public Action TickAction { get; set; }

		public TimeSpan Interval { get; }

		private readonly Timer timer;
		private readonly ILog logger;
		private int _isRunning;

		public ActionPerformerOnInterval(Action? tickAction = null, bool startImmediately = false, TimeSpan? interval = null)
		{
			logger = LogFactory.GetLogger(typeof(ActionPerformerOnInterval));
			TickAction = tickAction;
			Interval = interval ?? TimeSpan.FromSeconds(10);

			timer = new Timer(Interval.TotalMilliseconds)
			{
				AutoReset = true,
				Enabled = false
			};

			timer.Elapsed += OnElapsed;

			if (startImmediately)
				Start();
		}

		private void OnElapsed(object? sender, ElapsedEventArgs e)
		{
			// Exchange writes 1 and returns the old flag; a 1 means an earlier tick is still
			// inside the action, so this tick is dropped, not queued.
			if (Interlocked.Exchange(ref _isRunning, 1) == 1)
				return;

			try
			{
				TickAction?.Invoke();
			}
			catch (Exception ex)
			{
				logger.Error("InkEject tick threw an exception.", ex);
			}
			finally
			{
				Interlocked.Exchange(ref _isRunning, 0);
			}
		}

		public void Start()
		{
			if (!timer.Enabled)
				timer.Start();
		}

		public void Stop()
		{
			if (timer.Enabled)
				timer.Stop();
		}

		public void Dispose()
		{
			timer.Elapsed -= OnElapsed;
			timer.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}

/*
 * These methods cover shutdown, raw sampling, stage and aligner motion, the gripper, the laser,
 * sensors, the print list and diagnostic readouts. Most of them forward to ctrl, converting
 * StageAxes or AlignerAxes to integer ids and doubles to floats. Each stage move request is
 * recorded in movementLogQueue before it is issued. If the controller throws, LogEnqueuedItems
 * writes that history and the current position to the log, and the exception is then rethrown.
 * Close stops the deflection updater task started by EnterScripting before it disconnects.
 */
using Telvanex.BotInterfaces;
using Telvanex.Shared.Data;
using Telvanex.Shared.Exceptions;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace Telvanex.Drivers
{
	public partial class BotDriver
	{
		//*****************************************************
		//*************   Command methods         *************
		//*****************************************************

		//Group * : the wrapped command methods
		public void Close()
		{
			logger.Debug("Entering idle");
			// A failure to enter idle is logged and swallowed, so shutdown always goes on to stop
			// the updater and, normally, to disconnect.
			try
			{
				EnterIdle();
			}
			catch (Exception e)
			{
				logger.Warn($"Error during shutdown", e);
			}
			finally
			{
				// Clearing the flag ends the while loop in DeflectionUpdaterThread at its next
				// check. Wait then blocks until that pass, including its 30 ms sleep, has
				// finished.
				doUpdateDeflection = false;
				if (updaterTask != null)
				{
					updaterTask.Wait();
					updaterTask.Dispose();
					updaterTask = null;
				}
			}

			logger.Debug("Disconnecting");
			// This runs only after the updater task has been awaited, so no GetData poll overlaps
			// the disconnect.
			ctrl.Disconnect();
			logger.Debug("Closed");
		}



		public void BeginRawSampling()
		{
			this.ctrl.BeginRawSampling();
		}

		public void EndRawSampling()
		{
			// Spins with no delay and blocks the caller until the controller reports that raw
			// sampling has ended.
			do
			{
			} while (!this.ctrl.EndRawSampling());
		}

		public Tuple<double, List<uint>> GetRawBlock()
		{
			// The raw read state is reset first, so the draining loop below starts from a fresh
			// read.
			ctrl.ResetRaw();
			List<uint> data;
			List<uint> overallData = new List<uint>();
			do
			{
				data = ctrl.GetRawData();
				overallData.AddRange(data);
			}
			while (data.Count >= 120);
			// The returned rate is the one EnterRawSampling read from the controller, or the
			// constructor default of 300000 if that method has not run.
			return Tuple.Create(this.RawSamplingFreq, overallData);
		}

		public void SetNetworkConfig(uint ip, uint netmask, uint xyzIP)
		{
			this.ctrl.SetNetworkConfig(ip, netmask, xyzIP);
		}

		public void ClearSignal(uint signalId)
		{
			ctrl.ClearUserSignal(signalId);
		}

		public void SetSignal(uint signalId)
		{
			ctrl.SetUserSignal(signalId);
		}


		public void GripperControl(bool open)
		{
			ctrl.GripperCtrl(open);
		}

		public void ReleaseProbe()
		{
			ctrl.GripperAutoRelease();
		}

		public Tuple<bool, ushort> IsProbePresent()
		{
			return ctrl.IsProbePresent();
		}

		public bool IsFirmwareCompatible()
		{
			return ctrl.AreApplicationCommandsSupported();
		}
		public bool IsAxisInitialized(StageAxes axis, bool fromCache = false)
		{
			// With fromCache, a null answer means the controller has no cached value, so control
			// falls through to a live query.
			if (fromCache)
			{
				bool? cachedResult = ctrl.IsAxisInitialized((int)axis, fromCache);
				if (cachedResult != null)
					return cachedResult.Value;
			}

			// The live query is expected to return a value; .Value throws
			// InvalidOperationException if it returns null.
			return ctrl.IsAxisInitialized((int)axis, false).Value;
		}

		public bool IsAxisMoving(StageAxes axis)
		{
			return ctrl.IsAxisMoving((int)axis);
		}

		public void BeginAxisInitialization(StageAxes axis)
		{
			logger.Debug($"Init {axis}");
			ctrl.InitAxis((int)axis);
		}

		public void SetMoveAsCompleted(StageAxes axis)
		{
			ctrl.SetMoveAsCompleted((int)axis);
		}

		public Tuple<double, double> GetAxisRange(StageAxes axis)
		{
			// The range comes back as floats and is widened to double, which is exact.
			ctrl.ReadAxisRange((int)axis, out float min, out float max);
			return Tuple.Create((double)min, (double)max);
		}

		/// <param name="position">in µm</param>
		/// <param name="speedZ">in µm/s</param>
		/// <returns>
		/// True if aborted
		/// </returns>
		public bool BeginSetPositionZSpecial(double position, double speedZ, Pos3D initialPos, Action<CancellationToken?> waitOrAbortZMovement = null, CancellationToken? ct = null)
		{
			// The X/Y move happens first through the GoToCenterOfSample callback passed to the
			// constructor. That callback must finish before the Z move begins.
			try
			{
				//move in x/y to the initial deflection measurement spot
				var aborted = GoToCenterOfSample.Invoke(position, initialPos, ct);
				// The Z move is issued whatever the callback returned; the abort flag is only
				// passed back to the caller.
				logger.Debug("Begin move to:" + StageAxes.Z.ToString() + " " + position + " at " + speedZ);
				movementLogQueue.Enqueue("Begin move to:" + StageAxes.Z.ToString() + " " + position + " at " + speedZ);
				ctrl.BeginMove((int)StageAxes.Z, (float)position, (float)speedZ);
				// If no wait delegate is given, the method returns right after BeginMove without
				// waiting for Z to arrive.
				waitOrAbortZMovement?.Invoke(ct);
				return aborted;
			}
			catch
			{
				// Any exception from the callback, the move or the wait first dumps the move
				// history and position to the log, then the bare throw rethrows it with its stack
				// trace kept.
				LogEnqueuedItems();
				throw;
			}
		}

		public void BeginSetPosition(StageAxes axis, double position, double speed)
		{
			try
			{
				logger.Debug("Begin move to:" + axis.ToString() + " " + position + " at " + speed);
				movementLogQueue.Enqueue("Begin move to:" + axis.ToString() + " " + position + " at " + speed);
				// Narrowing to float keeps about seven significant digits, so 12345.678901 becomes
				// roughly 12345.68.
				ctrl.BeginMove((int)axis, (float)position, (float)speed);
			}
			catch
			{
				LogEnqueuedItems();
				throw;
			}
		}

		public void BeginSetPosition(double x, double y, double speed)
		{
			try
			{
				logger.Debug("Begin move to (" + x + "," + y + ") at " + speed);
				movementLogQueue.Enqueue("Begin move to (" + x + "," + y + ") at " + speed);
				ctrl.BeginMoveXY(x, y, speed);
			}
			catch
			{
				LogEnqueuedItems();
				throw;
			}
		}
		public void SetIllumination(Percentage illumination)
		{
			// The percentage is scaled to a 0 to 1 fraction, so 75 % is sent as 0.75.
			ctrl.LedCtrl((float)(illumination.Percent / 100));
		}

		public void LaserOn()
		{
			ctrl.LaserCtrl(true, false);
		}

        public void LaserOff()
		{
			ctrl.LaserCtrl(false, false);
		}

		public Tuple<float, float> ReadLaserCenterPos()
		{
			// Incomplete head EEPROM content is reported as a BotException; otherwise only the two
			// squiggle centre fields of the config are returned.
			if (!ctrl.ReadHeadEepromReturnConfig(out AfmController.HeadCfg pHeadCfg))
				throw new BotException("Incomplete memory content");
			return Tuple.Create(pHeadCfg.SquiggleXCenter, pHeadCfg.SquiggleYCenter);
		}

		public void DisableLaserAligner(AlignerAxes axis)
		{
			int axisInt;
			// Only LaserX and LaserY map to ids 0 and 1; Mirror throws
			// ArgumentOutOfRangeException. The X and Y aliases share values with LaserX and
			// LaserY, so they are accepted too.
			switch (axis)
			{
				case AlignerAxes.LaserX:
					axisInt = 0;
					break;
				case AlignerAxes.LaserY:
					axisInt = 1;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(axis));
			}
			ctrl.LaserAlignerSetCtrlMode(axisInt, false);
		}
		public void FindHardstop(AlignerAxes axis)
		{
			// Each aligner axis maps to its own fixed ManualInit command; values outside the three
			// axes fall through and send nothing.
			switch (axis)
			{
				case AlignerAxes.LaserX:
					ctrl.ManualInit(4);
					break;
				case AlignerAxes.LaserY:
					ctrl.ManualInit(5);
					break;
				case AlignerAxes.Mirror:
					ctrl.ManualInit(6);
					break;
			}
		}

		public void SetAlignerPos(AlignerAxes axis, Length p)
		{
			int motorId = -1;
			// The motor ids are LaserX 0, LaserY 1 and Mirror 2, the same mapping used by
			// GetAlignerPos, GetAlignerVersion and AlignerCalibration. The position is sent to the
			// controller in micrometres as a float.
			switch (axis)
			{
				case AlignerAxes.LaserX:
					motorId = 0;
					break;
				case AlignerAxes.LaserY:
					motorId = 1;
					break;
				case AlignerAxes.Mirror:
					motorId = 2;
					break;
			}
			ctrl.SetMotorPos(motorId, (float)p.ToMicrometer());
		}

		public Length GetAlignerPos(AlignerAxes axis)
		{
			// Motor readings are interpreted as micrometres and wrapped in a Length.
			switch (axis)
			{
				case AlignerAxes.LaserX:
					return Length.FromMicrometer(ctrl.GetMotorPos(0));
				case AlignerAxes.LaserY:
					return Length.FromMicrometer(ctrl.GetMotorPos(1));
				case AlignerAxes.Mirror:
					return Length.FromMicrometer(ctrl.GetMotorPos(2));
				default:
					throw new ArgumentOutOfRangeException(nameof(axis));
			}
		}


		public void GetCurrentPos(out double x, out double y, out double z)
		{
			// The out parameters are assigned only after ReadPosData returns. If ReadPosData
			// throws, the caller's variables keep their previous values, which LogEnqueuedItems
			// relies on.
			ctrl.ReadPosData(out float xf, out float yf, out float zf);
			x = xf;
			y = yf;
			z = zf;
		}

		public string GetAlignerVersion(AlignerAxes axis)
		{
			switch (axis)
			{
				case AlignerAxes.LaserX:
					return ctrl.GetMotorVersion(0);
				case AlignerAxes.LaserY:
					return ctrl.GetMotorVersion(1);
				case AlignerAxes.Mirror:
					return ctrl.GetMotorVersion(2);
				default:
					throw new ArgumentOutOfRangeException(nameof(axis));
			}
		}

		public void AlignerCalibration(AlignerAxes axis)
		{
			int motorId = -1;
			switch (axis)
			{
				case AlignerAxes.LaserX:
					motorId = 0;
					break;
				case AlignerAxes.LaserY:
					motorId = 1;
					break;
				case AlignerAxes.Mirror:
					motorId = 2;
					break;
			}
			// Uses the same motor id mapping as SetAlignerPos; the second calibration argument is
			// the same for every axis.
			ctrl.CalibrateMotor(motorId, 5);
		}

		public void GetADCValues(out int adc0, out int adc1)
		{
			ctrl.ReadAdcValues(out adc0, out adc1);
		}

		public void StopMove(StageAxes axis)
		{
			ctrl.StopAxis((int)axis);
		}

		/// <summary>
		/// Begin alignment sweep.
		/// </summary>
		/// <returns>
		/// enumerable of tuple of current position, current photodiode value, score of the value</returns>
		public IEnumerable<Tuple<float, float, float>> SweepAlignerMirror(byte sweepMode, byte alignMode)
		{
			return ctrl.MirrorSweep(sweepMode, alignMode);
		}

		public IEnumerable<Tuple<float, float, float>> SweepAlignerLaser(AlignerAxes axis, double start, double end)
		{
			int axis_int = -1;
			switch (axis)
			{
				case AlignerAxes.LaserX:
					axis_int = 0;
					break;
				case AlignerAxes.LaserY:
					axis_int = 1;
					break;
			}

			// The sweep bounds are narrowed to float, and the controller's enumerable is returned
			// without being copied here.
			return ctrl.LaserSweep(axis_int, (float)start, (float)end);
		}

		public void SetMirrorCtrlMode(bool pidOn)
		{
			ctrl.MirrorSetCtrlMode(pidOn);
		}

		public void BacklashCompensation(bool enable)
		{
			ctrl.BacklashCompensation(enable);
		}

		public void SetAxisMode(StageAxes axis, bool enable)
		{
			ctrl.SetAxisMode((int)axis, enable);
		}

		public string GetIOStats()
		{
			return ctrl.GetStageIOStats();
		}

		public void ReadPowerSensor(out float temperature, out float current)
		{
			ctrl.ReadPwrSensor(out temperature, out current);
		}

		public void PrintListControl(bool enable)
		{
			ctrl.PrintListControl(enable);
		}

		public int TryAddToPrintList(IEnumerable<Pos3D> positions)
		{
			return ctrl.TryAddToPrintList(positions);
		}

		public void GetPrintListProgress(out bool isRunning, out int added, out int processed)
		{
			ctrl.GetPrintListProgress(out isRunning, out added, out processed);
		}

		public string ReadEEPROM()
		{
			return ctrl.ReadEeprom();
		}

		public string ReadHeadEEPROM()
		{
			AfmController.HeadCfg head_config;
			// Unlike ReadLaserCenterPos, this ignores the success result of the read, so a string
			// is produced even from an incomplete read.
			ctrl.ReadHeadEepromReturnConfig(out head_config);
			return head_config.ToString();
		}

		public string ReadSquiggleFirmwareVersion()
		{
			// Makes three separate controller calls, one per motor, in the order LaserX, LaserY,
			// Mirror.
			return "" +
			$"Motor LaserX: {ctrl.GetMotorVersion(0)}\n" +
			$"Motor LaserY: {ctrl.GetMotorVersion(1)}\n" +
			$"Motor Mirror: {ctrl.GetMotorVersion(2)}";
		}

		public string ReadPowerConsumption()
		{
			ctrl.ReadPwrSensor(out float temp, out float current);
			return $"Temperature: {temp}° Celsius\n" +
			$"Current:     {current} Ampere";
		}

		public string ReadHumidityAndTemperature()
		{
			ctrl.ReadRHSensor(out float temp, out float humidity);
			return $"Temperature: {temp}° Celsius\n" +
			$"Humidity:    {humidity}%";
		}

		public Tuple<float, float> ReadHumidityAndTemperatureAsFloats()
		{
			ctrl.ReadRHSensor(out float temp, out float humidity);
			return new Tuple<float, float>(temp, humidity);
		}

		public void LogEnqueuedItems()
		{
			// double.MaxValue serves as a "not read" marker: if GetCurrentPos throws, all three
			// stay at MaxValue.
			double x = double.MaxValue;
			double y = double.MaxValue;
			double z = double.MaxValue;

			//The stage position may be obsolote and won't be reliable in locked stage mechanics, so don't be delusive and not display stage positions in this case.
			try
			{
				// Exceptions here are swallowed so that logging cannot replace the stage error
				// that the calling catch block goes on to rethrow.
				GetCurrentPos(out x, out y, out z);
			}
			catch { }

			// GetCurrentPos assigns all three values together after a successful read, so either
			// all of them differ from MaxValue or none do.
			if ((double.MaxValue != x) && (double.MaxValue != y) && (double.MaxValue != z))
			{
				logger.Info($"A stage error happened, The current stage position is: {x:F3},{y:F3},{z:F3} In the next 10 lines I will present the latest 10 stage moves (The latest one will be the one that failed.)");
			}
			else
			{
				logger.Info("A stage error happened, The current stage position could not be logged. In the next 10 lines I will present the latest 10 stage moves (The latest one will be the one that failed.)");
			}

			// Writes every entry currently held in movementLogQueue, one log line each.
			foreach (var element in movementLogQueue)
			{
				logger.Info(element.ToString());
			}
		}
	}
}

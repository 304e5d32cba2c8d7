/*
 * Runs device scripts and tracks their progress from the live sample stream. EnterScripting starts
 * DeflectionUpdaterThread on a task that polls ctrl.GetData every 30 ms. For each sample it
 * averages deflection into DeflectionHistory, passes the sample to an optional output callback,
 * and, under scriptCfgLock, feeds UpdateScriptingState. That state machine follows the script and
 * action ids in each sample, marks the matching ActionInfo as started or ended, collects
 * deflection and Z pairs when recording is on, and sets onScriptDataReceived once the stream
 * returns to script 0. Callers start a run with SetAndRunScriptConfig and block on the Wait
 * methods, which depend on those events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telvanex.Shared;
using Telvanex.Shared.Data;
using log4net;
using Telvanex.Shared.Exceptions;
using System.Threading;
using System.Threading.Tasks;
using Telvanex.BotInterfaces;

namespace Telvanex.Drivers
{
    public partial class BotDriver
    {
		/// <summary>
		/// State of the stream output: while it is watch, the outputAction is called for every sample.
		/// closed requests the capture thread to detach the outputAction, which then sets the state to disappeared.
		/// </summary>
		int streamOutputState = disappeared;
		/// <summary>
		/// SetDeviceOutput succeeds only from disappeared, and CloseDeviceOutput succeeds only from
		/// watch. Only the updater thread moves the state from closed to disappeared.
		/// </summary>
		private const int
			watch = 0,
			closed = 1,
			disappeared = 2; 

        private Action<double, double, int> outputAction;

        /// <summary>
        /// This is the sleep in milliseconds between GetData polls of the updater loop.
        /// </summary>
        private const ushort DeflectionReadDelay = 30;
		/// <summary>
		/// Flag to stop capture thread cleanly
		/// </summary>
		private bool doUpdateDeflection = false;
        /// <summary>
        /// The Wait and IsScriptExecuting methods dereference this list, so EnterScripting must run
        /// before any of them. An empty list counts as "all actions ended".
        /// </summary>
        private List<ActionInfo> activeScriptCfg = null;
		private IList<AcqGrp> activeResultContainer = null;
        /// <summary>
        /// This is the id of the script SetAndRunScriptConfig started. UpdateScriptingState deletes
        /// it from the device once the stream leaves it, then resets this field to null.
        /// </summary>
        private uint? scriptIdToClear = null;
        /// <summary>
        /// This field and scriptDataIndex hold the action and script the stream is currently in.
        /// They are null when no action or script is being tracked.
        /// </summary>
        private int? actionDataIndex = null;
        private int? scriptDataIndex = null;
        /// <summary>
        /// This is used only to log a line when the reported script id changes.
        /// </summary>
        private int? previousScriptId = null;

        private bool recordScriptData;
        private readonly ManualResetEventSlim onScriptDataReceived = new ManualResetEventSlim();
        private readonly object scriptCfgLock = new object();
		/// <summary>
		/// Holds the deflection and Z pairs of the current action while recording is on.
		/// CompleteActionData turns them into the action's result and empties the list.
		/// </summary>
		private readonly List<Tuple<double, double>> actionData = new List<System.Tuple<double, double>>();
		/// <summary>
		/// Holds the most recent switch-reason trigger seen during the current action.
		/// CompleteActionData receives it when the action ends, and it is then reset to Null.
		/// </summary>
		private ActionEndReason lastActionEnd = ActionEndReason.Null;
        public StreamDataAcquisitionFS DeflectionHistory { get; private set; } = null;

		public struct ActionEndReason
		{
            public int? TriggerId;
            public int? TriggerData;

            /// <summary>
            /// Both fields are null here, which is exactly the condition IsNull tests.
            /// </summary>
            public static ActionEndReason Null => new ActionEndReason() { };
			public bool IsNull()
			{
                return TriggerId == null && TriggerData == null;
			}
			public override string ToString()
			{
				return $"ActionEndReason, TrgId:{TriggerId} Data:{TriggerData}";
			}
		}


		public void EnterScripting()
        {
            // A fresh empty list makes WaitForScriptEnd return at once until a script is started.
            activeScriptCfg = new List<ActionInfo>();
            if (!this.ctrl.IsInScripting())
            {
                logger.Debug("Entering scripting");
                this.ctrl.EnterScripting();
                // The scripting rate is read only when the device was not already scripting;
                // otherwise the previous value is kept.
                ScriptingSamplingFreq = this.ctrl.ReadFreq(AfmController.SamplingFrequencies.ScriptingAveraged);
                doUpdateDeflection = true;
                updaterTask = Task.Run(DeflectionUpdaterThread);
            }
            else
            {
				// The device is already scripting, so only a missing updater is restarted.
				// Checking the flag prevents a second concurrent updater task.
				if (!doUpdateDeflection)
                {
					doUpdateDeflection = true;
					updaterTask = Task.Run(DeflectionUpdaterThread);
				}
            }
        }

        public void EnterIdle()
        {
            if (!ctrl.IsInIdle())
            {
				// The updater is stopped and awaited before the mode change, so its last GetData
				// poll finishes before the device leaves scripting.
				this.doUpdateDeflection = false;
				if (updaterTask != null)
				{
					updaterTask.Wait();

					updaterTask = null;
				}

				logger.Debug("Entering idle");
                ctrl.EnterIdle();
            }
        }

        public void EnterRawSampling()
        {
            logger.Debug("Entering raw sampling");
            // The actual raw rate is read before the mode switch; GetRawBlock reports it with each
            // block.
            RawSamplingFreq = this.ctrl.ReadFreq(AfmController.SamplingFrequencies.RawInternal);
            ctrl.EnterRawSampling();
        }

        public bool IsInScripting()
        {
            return ctrl.IsInScripting();
        }


		public void SetDeviceOutput(Action<double, double, int> outputAction)
        {
            // The updater's run flag stands for "scripting active"; the callback could never be
            // called without the loop.
            if (!doUpdateDeflection)
                throw new InvalidOperationException("Device is not in scripting mode");
			// Interlocked.Exchange claims the stream atomically; the call is allowed only when the
			// previous state was disappeared.
			if (Interlocked.Exchange(ref streamOutputState, watch) != disappeared)
                throw new InvalidOperationException("Stream output is already active or about to be closed");
			// The wrapper logs exceptions from the caller's callback instead of letting them
			// escape. Otherwise one would propagate out of DeflectionUpdaterThread and end the
			// updater task.
			this.outputAction = delegate (double deflection, double zPosition, int state)
            {
				try
				{
					outputAction.Invoke(deflection, zPosition, state);
				}
				catch (Exception e)
				{
					logger.Error(e);
				}
			};
        }

        public void CloseDeviceOutput()
        {
			// Closing is allowed only from watch; the updater thread completes the change to
			// disappeared.
			if (Interlocked.Exchange(ref streamOutputState, closed) != watch)
				throw new InvalidOperationException("Stream was not active");
            // Polls every 100 ms, up to 50 times, for about 5 s in all. The updater moves the
            // state on only while it is processing a sample, so if no samples arrive this ends in
            // TimeoutException.
            for (int i = 0; i < 50; i++) // Wait 5 secs max
            {
                Thread.Sleep(100);
                if (Thread.VolatileRead(ref streamOutputState) == closed)
                    continue;
                else
                    return;
            }
            throw new TimeoutException("The stream file was not finalized within time");
        }

        private void DeflectionUpdaterThread()
        {
            const ushort samplesPerHistoryEntry = 12;

			// Each history entry averages 12 samples. At a scripting rate of 1000 Hz that gives
			// about 83.3 entries per second. A new history object replaces the previous one each
			// time the updater starts.
			DeflectionHistory = new StreamDataAcquisitionFS(ScriptingSamplingFreq / samplesPerHistoryEntry, 200);
            // Only finite deflections go into acc and validCounter, while counter counts every
            // sample. For example, 12 samples with 2 NaN give the mean of the 10 valid ones, and
            // 12 invalid samples give a NaN entry. These counters persist across polls, so one
            // entry can span two GetData batches.
            double acc = 0;
            // Ignore nan and inf on ema calc
            int counter = 0, validCounter = 0;

			ctrl.UpdateLatestPos();

			while (doUpdateDeflection)
            {
				var samples = ctrl.GetData();

				foreach (ScriptData d in samples)
				{
					if (!double.IsNaN(d.Deflection) && !double.IsInfinity(d.Deflection))
					{
						acc += d.Deflection;
						validCounter++;
					}

					counter++;
					if (counter == samplesPerHistoryEntry)
					{
						DeflectionHistory.Add(validCounter > 0 ? acc / validCounter : double.NaN);
						counter = 0;
						validCounter = 0;
						acc = 0;
					}

                    // The lock is needed because SetAndRunScriptConfig replaces activeScriptCfg
                    // and resets the tracking fields from the caller's thread.
                    lock (scriptCfgLock)
                        UpdateScriptingState(d);

					if (this.streamOutputState == watch)
						this.outputAction?.Invoke(d.Deflection, d.ZPos, d.State);
					else if (this.streamOutputState == closed)
					{
						// The callback is cleared before disappeared is published. Because
						// SetDeviceOutput proceeds only from disappeared, a newly installed
						// callback cannot be wiped out afterwards.
						this.outputAction = null;
						Interlocked.Exchange(ref streamOutputState, disappeared);
					}
				}


				// New samples are picked up in batches, at most once per DeflectionReadDelay plus
				// the time spent processing.
				Thread.Sleep(DeflectionReadDelay);
			}
		}


		#region Script Action status processing

		/// <summary>
		/// Deletes specific script-configuration.
		/// Cannot be called while scripting is not idle.
		/// </summary>
		/// <param name="id">The id of the configuration that should be deleted</param>
		public void DeleteScriptConfig(uint id)
        {
			// The id is truncated to a byte, so 256 would be sent as 0.
			ctrl.DeleteScript((byte)id);
        }

        /// <summary>
        /// Writes the script built from the given actions to the device.
        /// This method won't collect the ScriptData.
        /// </summary>
        /// <param name="actionCfgs">Scriptfunctions and the related configuration</param>
        /// <returns>The ID of the script</returns>
        public uint SetScriptConfig(IList<Tuple<string, string>> actionCfgs)
        {
            StringBuilder scriptBuilder = new StringBuilder();
            // The script text is the Item1 strings joined by commas inside brackets. For example,
            // ("a","t1") and ("b","t2") give "[a,b]", and an empty list gives "[]". The Item2 tags
            // are not sent to the device.
            scriptBuilder.Append("[");
            for (int i = 0; i < actionCfgs.Count; i++)
            {
                scriptBuilder.Append(actionCfgs[i].Item1);
                if (i < actionCfgs.Count - 1) scriptBuilder.Append(",");
            }
            scriptBuilder.Append("]");
            // The device returns the script id as a char, and its numeric value becomes the uint
            // result.
            ctrl.WriteScript(scriptBuilder.ToString(), out char returnScriptId);

            logger.Debug($"Created script {(int)returnScriptId}");
            return returnScriptId;
        }

        /// <summary>
        /// Writes a script configuration and runs it.
        /// </summary>
        /// <param name="actionCfgs">A list item containing the list executed (Item1 argument) an tag(Item2 argument) associated with the script instruction</param>
        /// <param name="recordData">Recording </param>
public void SetAndRunScriptConfig(IList<Tuple<string, string>> actionCfgs, bool recordData)
{
    // The script is written to the device before the lock is taken, so the updater thread is not
    // held up by the write.
    uint tryScriptId = SetScriptConfig(actionCfgs);
    lock (scriptCfgLock)
    {
    // The previous run's ActionInfo objects are disposed, which releases their wait events.
    foreach(var info in activeScriptCfg)
    {
        info.Dispose();
    }
    activeScriptCfg.Clear();

    var newActiveScriptCfg = new List<ActionInfo>();
    for (int i = 0; i < actionCfgs.Count; i++)
    {
        // Action positions are 1-based, matching the action ids UpdateScriptingState compares
        // against. The tag Item2 later names the result group.
        newActiveScriptCfg.Add(new ActionInfo(logger, tryScriptId, (uint)(i + 1), actionCfgs[i].Item2, ScriptingSamplingFreq, actionCfgs[i].Item1));
    }
    
    this.recordScriptData = recordData;
    activeScriptCfg = newActiveScriptCfg;
    activeResultContainer = new List<AcqGrp>();
    // The event is reset so that WaitForScriptEnd blocks until the stream returns to script 0
    // after this run.
    onScriptDataReceived.Reset();

    scriptIdToClear = tryScriptId;
    }
    logger.Debug($"Running script {tryScriptId}");

    // The run is started only after the action records exist, so the first samples of this script
    // find matching ActionInfo entries.
    ctrl.RunScript((byte)tryScriptId);
}


        #region Authoritive Script Status  
        /// <summary>
        /// Converts the configuration and measurement result of a scriptcommand configuration to a measurementresult and its container.
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private AcqGrp WrapResult(ActionInfo info)
        {
            // Single throws InvalidOperationException unless exactly one channel has the given
            // signal name.
            AcqDat orig_d = new AcqDat("d", info.ResultData.Channels.Single(x => x.SignalName == "d").Data);
            AcqDat orig_z = new AcqDat("z", info.ResultData.Channels.Single(x => x.SignalName == "z").Data);
            return new AcqGrp(info.ResultTag, new[] { orig_d, orig_z}, info.SamplingRate);
        }

        /// <summary>
        /// Blocks the current execution thread until the last currently enqueued action-execution is completed (f.e. the previously enqueued script or the previously enqueued single-action execution) 
        /// </summary>
        public void WaitForScriptEnd()
        {
            // If every action has ended and the stream is outside any script, there is nothing to
            // wait for. Otherwise the method blocks until UpdateScriptingState sees script 0.
            if (activeScriptCfg.All(x => x.HasEnded) && scriptDataIndex == null)
                return;

            this.onScriptDataReceived.Wait();
        }

		/// <summary>
		/// Checks if the last scriptcommand is currently executed
		/// </summary>
		/// <returns>True if a script is running</returns>
		public bool IsScriptExecuting()
        {
            if (activeScriptCfg.All(x => x.HasEnded) && scriptDataIndex == null)
                return false;
            // Wait(0) tests the event without blocking.
            return !this.onScriptDataReceived.Wait(0);
        }

        /// <summary>
        /// Wait until the current execution reaches the specific action and the action has then ended.
        /// </summary>
        /// <param name="tag">The tag of the script</param>
        /// <returns></returns>
        public ActionEndReason WaitForActionEnd(string tag)
        {
            // SingleOrDefault throws InvalidOperationException if two actions share the tag; a
            // missing tag becomes an ArgumentException.
            var selectedInfo = activeScriptCfg.SingleOrDefault(x => x.ResultTag == tag);
            if (selectedInfo == null)
            {
                throw new ArgumentException("Did not find action '" + tag + "'");
            }
            // Cleanup also sets the end event for actions that were never reached, so this raises
            // BotScriptEndedException instead of waiting forever.
            selectedInfo.WaitForEnd();
            return selectedInfo.EndReason;
        }

        /// <summary>
        /// Wait until the current execution reaches the specific action
        /// </summary>
        /// <param name="tag">The tag of the script</param>
        public void WaitForActionBegin(string tag)
        {
            var selectedInfo = activeScriptCfg.SingleOrDefault(x => x.ResultTag == tag);
            if (selectedInfo == null)
            {
                throw new ArgumentException("Did not find action '" + tag + "'");
            }
            selectedInfo.WaitForStart();
        }

        public void WaitForActionBegin(int index)
        {
            // This index is 0-based into the list, while ActionPosition is 1-based, so index 0 is
            // action 1.
            activeScriptCfg[index].WaitForStart();
        }


        public AcqCol WaitForScriptResult()
        {
            WaitForScriptEnd();
            
            AcqCol result = new AcqCol(AcqCol.Intentions.MultiMeasurementUnit);
			foreach(var info in activeScriptCfg)
            {
                // Only recorded actions carry ResultData, so a run started with recordData false
                // yields an empty collection.
                if (info.ResultData != null)
                {
                    result.Add(WrapResult(info));
                }
            }
            return result;
        }
        #endregion


        #region Advanced Script Status  

		private void CompleteActionData(int scriptId, int actionId, BotDriver.ActionEndReason reason)
        {
            logger.Debug("Completed action (script: + " + scriptId + ", action: " + actionId + ") with " + reason.ToString());
            if (recordScriptData)
            {
                // The buffer is converted and then cleared, so the next action starts with no
                // samples. Data is gathered only while recording, so the non-recording branch has
                // nothing to clear.
                AcqDat dData = new AcqDat("d", actionData.Select(x => x.Item1).ToArray());
                AcqDat zData = new AcqDat("z", actionData.Select(x => x.Item2).ToArray());
                actionData.Clear();
                var reference = GetActionInfo(scriptId, actionId);
                if (reference != null)
                {
                    reference.SetResultData(dData, zData);
                    reference.Ended(reason);
                    activeResultContainer?.Add(reference.ResultData);
                }
                else
                    logger.Debug("Completed action without having a corresponding action configuration");
            }
            else
            {
                //Dismiss recorded data
                var reference = GetActionInfo(scriptId, actionId);
                // Samples from a script not started through SetAndRunScriptConfig have no matching
                // record and are only logged.
                if (reference != null)
                    reference.Ended(reason);
                else
                    logger.Debug("Completed action without having an open script configuration");
            }
        }

        private void UpdateScriptingState(ScriptData d)
        {
            int scriptId = d.GetScriptId();
            int actionId = d.GetActionId();
            int triggerId = d.GetTriggerId();
            int triggerdReason = d.GetTriggerReason();

            if (previousScriptId != scriptId)
            {
                logger.Debug("Entered script " + scriptId);
                previousScriptId = scriptId;
            }

            // The stream has moved to a different script, including 0, while another was being
            // tracked. The open action is completed with its pending reason. If the script just
            // left is the one scheduled for deletion, its unreached actions are released and it is
            // removed from the device.
            if (this.scriptDataIndex != null && this.scriptDataIndex != scriptId)
            {
                if (this.actionDataIndex != null)
                {
                    CompleteActionData(this.scriptDataIndex.Value, this.actionDataIndex.Value, lastActionEnd);
                    lastActionEnd = BotDriver.ActionEndReason.Null;
                    this.actionDataIndex = null;
                }

                // Delete the finished script
                if (scriptIdToClear != null && this.scriptDataIndex == scriptIdToClear)
                {
                    // Cleanup wakes waiters on actions that did not both start and end, and those
                    // waiters then throw.
                    foreach(var scriptDataEntry in activeScriptCfg)
                    {
                        scriptDataEntry.Cleanup();
                    }
                    logger.Debug($"Deleting script {scriptIdToClear}");
                    ctrl.DeleteScript((byte)scriptIdToClear);
                    scriptIdToClear = null;
                }
            }

            // Script id 0 means no script is running. For example, the samples s5 a1, s5 a1, s5
            // a2, s0 start a1, then complete a1 and start a2, then complete a2, delete script 5
            // and set onScriptDataReceived.
            if (scriptId == 0)
            {
                if (this.scriptDataIndex != null)
                {
                    logger.Debug("Entered s:" + scriptId + ", a:" + actionId + "");
                    this.scriptDataIndex = null;
                    onScriptDataReceived.Set();
                }
            }
            else
            {
                // This is the first sample of a new script, since the tracking above was reset
                // when the script changed.
                if (this.actionDataIndex == null)
                {
                    this.scriptDataIndex = scriptId;
                    this.actionDataIndex = actionId;
                    logger.Debug("Entered s:" + scriptId + ", a:" + actionId + "");

                    // Mark action as started
                    GetActionInfo(scriptId, actionId)?.Started();
                }
                else if (this.actionDataIndex.Value != actionId)
                {
                    CompleteActionData(scriptId, this.actionDataIndex.Value, lastActionEnd);
                    lastActionEnd = BotDriver.ActionEndReason.Null;
                    this.actionDataIndex = actionId;
                    if (this.scriptDataIndex.Value != scriptId)
                    {
                        logger.Warn($"Script jump went unnoticed. Tracked:{this.scriptDataIndex.Value} vs reported:{scriptId}");
                    }
                    logger.Debug("Entered s:" + scriptId + ", a:" + actionId + "");

                    // Mark action as started
                    GetActionInfo(scriptId, actionId)?.Started();
                }

                // Each switch-reason sample overwrites lastActionEnd, so the last one seen before
                // the action id changes is the reason passed to CompleteActionData.
                if (IsSwitchReason(triggerdReason))
                {
                    if (!lastActionEnd.IsNull())
                    {
                        logger.InfoFormat("The lastActionEnd reason went unnoticed: {0}", lastActionEnd);
                    }
                    lastActionEnd = new BotDriver.ActionEndReason()
                    {
                        TriggerId = triggerId,
                        TriggerData = triggerdReason
                    };
                }
                // The sample is recorded after any action switch above, so the first sample of a
                // new action goes into that action's buffer.
                if (recordScriptData)
                    actionData.Add(System.Tuple.Create(d.Deflection, d.ZPos));
            }
        }
        #endregion

        /// <summary>
        /// Both ids must match; a null result means the sample belongs to an action with no record
        /// in the current configuration.
        /// </summary>
        private ActionInfo GetActionInfo(int scriptId, int actionId)
        {
            foreach (var info in this.activeScriptCfg)
            {
                if (info.ActionPosition == actionId && info.ScriptId == scriptId)
                    return info;
            }
            return null;
        }

		#region Finalizable Disposable Class: MemoryMapping

		/// <summary>
		/// Only onScriptDataReceived is released here; the controller connection is closed by
		/// Close, not by Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		 {
		     if (disposing)
		     {
		        this.onScriptDataReceived.Dispose();
		     }
		 }
 

		 public void Dispose()
		 {
		     Dispose(true);
		     // Suppress finalization.
		     GC.SuppressFinalize(this);
		 }
		 #endregion

		/// <summary>
		/// Holds the record for one script action. Its two manual-reset events let caller threads
		/// block until the updater thread marks the action as started or ended.
		/// </summary>
		internal class ActionInfo: IDisposable
        {
			private bool scriptStarted = false;
			private readonly ILog logger;

			internal ActionInfo(ILog logger, uint scriptId, uint actionPosition, string userTag, double samplingRate, string config)
            {
				this.logger = logger;
                ScriptId = scriptId;
                ActionPosition = actionPosition;
                ResultTag = userTag;
                SamplingRate = samplingRate;
                Config = config;
                startedEv = new ManualResetEventSlim();
                endedEv = new ManualResetEventSlim();
                EndReason = BotDriver.ActionEndReason.Null;
            }
            internal uint ScriptId { get; }
            internal uint ActionPosition { get; }
            internal string Config { get; }
            internal double SamplingRate { get; }
            internal string ResultTag { get; }
            internal AcqGrp ResultData { get; private set; } = null;
            internal BotDriver.ActionEndReason EndReason { get; private set; }= BotDriver.ActionEndReason.Null;
            internal bool HasEnded { get; private set; } = false;


            internal void SetResultData(AcqDat dData, AcqDat zData)
            {
                ResultData = new AcqGrp(ResultTag, new[] { dData, zData }, SamplingRate);
            }
            internal void Started()
            {
                // A repeated start is logged but still processed, and the started event stays set.
                if (scriptStarted)
                {
                    logger.Warn($"{this.GetHashCode()} Restarting");
				}
				logger.Debug($"{this.GetHashCode()} Started s:" + ScriptId + ", a:" + ActionPosition + $" \"{ResultTag}\"" );
                scriptStarted = true;
				startedEv.Set();
            }
            internal void Ended(ActionEndReason reason)
            {
                if (HasEnded)
                {
                    logger.Warn($"{this.GetHashCode()} Ending again");
                }
                // A repeated end overwrites the stored reason with the newer one.
                EndReason = reason;
                HasEnded = true;
				logger.Debug($"{this.GetHashCode()} Ending s:" + ScriptId + ", a:" + ActionPosition + ", reason:" + EndReason);
                endedEv.Set();
            }
            internal void Cleanup()
            {
                // Actions that both started and ended are left alone. The rest have their events
                // set without their flags, which WaitForStart and WaitForEnd detect.
                if (scriptStarted && HasEnded)
                {
                    return;
                }
				logger.Debug($"{this.GetHashCode()} Did not reach s:" + ScriptId + ", a:" + ActionPosition);
                startedEv.Set();
                endedEv.Set();
            }
            internal void WaitForStart()
            {
                startedEv.Wait();
                // After waking, the flag tells a real start apart from a release by Cleanup.
                if (!scriptStarted)
                {
                    throw new BotScriptEndedException("Script " + ScriptId + " ended without reaching action " + ActionPosition);
                }
            }

            internal void WaitForEnd()
            {
				endedEv.Wait();
				if (!HasEnded)
				{
                    throw new BotScriptEndedException("Script " + ScriptId + " ended without reaching action " + ActionPosition);
				}
			}

            private ManualResetEventSlim startedEv = null;
            private ManualResetEventSlim endedEv = null;

			#region Finalizable Disposable Class: ManualResetEventSlim cleanup
			public void Dispose()
			{
				// Setting the fields to null after disposing makes a second Dispose call do
				// nothing.
				if (startedEv != null)
				{
					startedEv.Dispose();
					startedEv = null;
				}
				if (endedEv != null)
				{
					endedEv.Dispose();
					endedEv = null;
				}
				// Suppress finalization.
				GC.SuppressFinalize(this);
			}
			#endregion
		}

        /// <summary>
        /// Reports whether a trigger reason counts as an action end. A reason with the shutdown bit
        /// or the script-start bit set is ignored. For example, 0x48 and 0x08 return false, while
        /// 0x01 returns true.
        /// </summary>
        private bool IsSwitchReason(int reason)
        {
			const int shutdownReason = 0x40;
			if ((reason & shutdownReason) == shutdownReason) return false;

			const int ScriptStart = 0x08;
			if ((reason & ScriptStart) == ScriptStart) return false;

			return true;
        }


        #endregion
    }
}

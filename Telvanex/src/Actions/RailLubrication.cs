/*
 * Runs a timed lubrication routine that sweeps the stage and head back and forth, then records the
 * completion time in the global settings XML. PerformAction locks the bot and starts a timer whose
 * ticks feed a TimeControl. TimeControl turns elapsed time into an instruction, and the main loop
 * dispatches it to MoveXY, MoveZ or the final ResetPosition. The sweep loops in MoveAxis keep
 * going until the instruction changes, pausing through SpinSleep, which also notices cancellation.
 * PrepareUI must run first, because it loads the settings document, the database caller and the
 * static tag settings used later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using Telvanex.Devices;
using Telvanex.Properties;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using log4net;

namespace Telvanex.Actions
{
    public class RailLubrication : ActionBase
    {
        /// <summary>
        /// These sweep speeds apply only to the back-and-forth passes and the centering moves. The
        /// Z retracts and the ResetPosition moves are called without a velocity.
        /// </summary>
        private static readonly Velocity velocityX = Velocity.FromDistance(Length.FromMillimeter(50));
        private static readonly Velocity velocityY = Velocity.FromDistance(Length.FromMillimeter(20));
        private static readonly Velocity velocityZ = Velocity.FromDistance(Length.FromMillimeter(20));
        /// <summary>
        /// Total run length: it sets the progress maximum (3600 s) and the point at which
        /// TimeControl switches to Stop.
        /// </summary>
        private static TimeSpan duration = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Pause in milliseconds after each single sweep move, spent by SpinSleep in 100 ms steps.
        /// </summary>
        private const int SleepTime = 5000;
        /// <summary>
        /// Timer period in milliseconds, so the instruction and the progress are refreshed every 5
        /// s.
        /// </summary>
        private const int UpdateInterval = 5000;
        private XmlDocument globalSettingsDocument;
        private string globalSettingsPath;
        /// <summary>
        /// This field is static: the first PrepareUI in the process creates it, and the static
        /// WriteXml reads it.
        /// </summary>
        private static RailLubricationSettings railLubricationSettings;

        private readonly ILog logger;
        private bool isAborted;
        private string ceresSerialNumber = string.Empty;
        private ProductionDatabaseAPICaller productionDatabaseAPI;
        private Environment environment;
        public RailLubrication() : base("Rail Lubrication")
        {
            // Cancelling only raises isAborted. The sweep loops and PerformAction poll this flag
            // and stop at their next check.
            CancelCmd = new ManualDelegateCommand(_ => isAborted = true, Application.Current.Dispatcher);
            SupportsCancellation = true;
            logger = LogFactory.GetLogger(typeof(RailLubrication));
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            this.environment = e;

            // The settings document and its path are loaded once per instance and reused on later
            // runs.
            if (globalSettingsDocument == null)
            {
                globalSettingsDocument = e.Settings.GetGlobalSettingsDocument();
                globalSettingsPath = e.Settings.GetGlobalSettingsPath();
            }

            ceresSerialNumber = e.Settings.SystemSettings.CERESSerialNumber;
            productionDatabaseAPI = e.ProductionDatabaseCaller;
            if (railLubricationSettings == null)
            {
                railLubricationSettings = new RailLubricationSettings(e.EnvironmentModel.SettingsRootTag);
            }

            CurrentState = $"This action repeatedly moves the stage and head along their maximum range in order to distribute oil. This process takes roughly {duration.TotalMinutes:N0}min.";

            Description = new RailLubricationDescription();
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);

            Description = new DefaultBusyDescription();
        }

        protected override void PerformAction(Environment e)
        {
            logger.Debug("Perform rail lubrication");
            base.PerformAction(e);
            var bot = e.DeviceManager.Bot;
            isAborted = false;

            // The start report is queued with operator, software version and serial number before
            // any motion begins. It is not awaited here.
            this.productionDatabaseAPI.EnqueueCall(() =>
            {
                return this.productionDatabaseAPI.ReportRailLubricationStart(environment.PrinterOperator.ShortName, environment.CapaVersionString, ceresSerialNumber);
            });

            CancelCmd.Enable();
            var ctrl = new TimeControl(duration);
            // The bot stays locked for the whole routine, including the final reset. The lock is
            // released even when an abort exception leaves the block.
            using (bot.Lock())
            {
                SetProgressType(ProgressType.Countdown);
                CurrentState = "Please wait while the oil is being distributed.";
                SetProgressMax((uint)duration.TotalSeconds);
                SetProgress(0);

                // The due time of 0 makes the first tick fire at once. The timer is disposed at
                // the end of this locked block, before the lock is released.
                using var timer = new Timer(TimerTick, ctrl, 0, UpdateInterval);

                // Runs until Stop has been handled. Each MoveXY or MoveZ call returns only when
                // the instruction changes or a cancel is seen; the switch then picks the next
                // phase.
                for (var run = true; run;)
                {
                    if (isAborted)
                    {
                        throw new Exception("Aborted due to user request.");
                    }
                    switch (ctrl.Instruction)
                    {
                        // None appears only before the first timer tick has set an instruction.
                        case Instructions.None:
                            Thread.Yield();
                            break;
                        case Instructions.Stop:
                            ResetPosition(bot);
                            run = false;
                            break;
                        case Instructions.MoveXY:
                            MoveXY(bot, ctrl);
                            break;
                        case Instructions.MoveZ:
                            MoveZ(bot, ctrl);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Invalid instruction");
                    }
                }
            }

            // A cancel raised during the final ResetPosition is seen only here. Throwing keeps the
            // lubrication time from being written for that run.
            if (isAborted)
            {
                throw new Exception("Aborted due to user request.");
            }
            
            logger.Debug($"Writing the rail lubrication info into settings.xml");
            WriteXml(globalSettingsDocument, globalSettingsPath);

            CurrentState = "Done";
        }

        /// <summary>
        /// Requires railLubricationSettings to exist, which PrepareUI ensures, and the document to
        /// contain the element named by RootTag. It rewrites the lubrication node and saves the
        /// whole document to configPath.
        /// </summary>
        public static void WriteXml(XmlDocument globalSettingsDocument, string configPath)
        {
            var node = globalSettingsDocument.SelectSingleNode(railLubricationSettings.RootTag);
            var railLubricationSettingsNode = node.SelectSingleNode(railLubricationSettings.RailLubricationNodeTag);

            // Starts with a default warning threshold of 30 days; existing child values overwrite
            // it below.
            var entries = new Dictionary<string, string>
            {
                [railLubricationSettings.MinimumDaysBeforeWarningTag] = "30"
            };

            // A missing lubrication node is created and appended, so it keeps the default
            // threshold.
            if (railLubricationSettingsNode == null)
            {
                railLubricationSettingsNode = globalSettingsDocument.CreateElement(railLubricationSettings.RailLubricationNodeTag);
                node.AppendChild(railLubricationSettingsNode);
            }
            else
            {
                // Each existing child is copied by element name, so a stored threshold survives.
                // For duplicate names, the last one wins.
                foreach (XmlNode childNode in railLubricationSettingsNode.ChildNodes)
                {
                    entries[childNode.Name] = childNode.InnerText;
                }
            }

            // The fixed pattern and the invariant culture keep the stored text independent of the
            // machine's locale.
            entries[railLubricationSettings.LastRailLubricationTag] = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss", CultureInfo.InvariantCulture);

            var innerXmlSb = new StringBuilder(2048);
            // Only the timestamp and threshold elements are written, as a fragment. Any other
            // children read into entries are dropped when InnerXml is replaced.
            using (var xtw = System.Xml.XmlWriter.Create(innerXmlSb, new System.Xml.XmlWriterSettings() { ConformanceLevel = System.Xml.ConformanceLevel.Fragment }))
            {
                xtw.WriteElementString(railLubricationSettings.LastRailLubricationTag, entries[railLubricationSettings.LastRailLubricationTag]);
                xtw.WriteElementString(railLubricationSettings.MinimumDaysBeforeWarningTag, entries[railLubricationSettings.MinimumDaysBeforeWarningTag]);
            }

            railLubricationSettingsNode.InnerXml = innerXmlSb.ToString();

            // Saves the entire document, indented, over configPath, not just the changed node.
            using (var xtw = System.Xml.XmlWriter.Create(configPath, new System.Xml.XmlWriterSettings() { Indent = true }))
            {
                globalSettingsDocument.WriteTo(xtw);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once per timer period. It updates the shared TimeControl
        /// that the loop and the sweep tasks read, then reports elapsed seconds as progress.
        /// </summary>
        private void TimerTick(object state)
        {
            var ctrl = (TimeControl)state;
            ctrl.Tick();
            SetProgress(ctrl.ElapsedSeconds);
        }

        private enum Instructions
        {
            None,
            Stop,
            MoveXY,
            MoveZ
        }
        /// <summary>
        /// Ends the routine: Z is retracted first, then the XY axes go to the stage center.
        /// </summary>
        private void ResetPosition(Bot bot)
        {
            bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);
            bot.MoveXY(Bot.SpecialXYPositions.StageCenter);
        }

        /// <summary>
        /// Retracts Z, then sweeps X and Y between their limits at the same time, each on its own
        /// task. Returns once both sweeps have seen the instruction leave MoveXY or a cancel.
        /// </summary>
        private void MoveXY(Bot bot, TimeControl ctrl)
        {
            Action moveStageRight = () => bot.MoveX(Bot.SpecialXYPositions.MaxPos, velocityX);
            Action moveStageLeft = () => bot.MoveX(Bot.SpecialXYPositions.MinPos, velocityX);
            Action moveStageBack = () => bot.MoveY(Bot.SpecialXYPositions.MaxPos, velocityY);
            Action moveStageForward = () => bot.MoveY(Bot.SpecialXYPositions.MinPos, velocityY);
            bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);

            var stageMoveRight = Task.Run(() => MoveAxis(moveStageRight, moveStageLeft, ctrl, Instructions.MoveXY));
            var stageMoveUp = Task.Run(() => MoveAxis(moveStageBack, moveStageForward, ctrl, Instructions.MoveXY));

            Task.WhenAll(stageMoveRight, stageMoveUp).Wait();
        }

        /// <summary>
        /// Retracts Z and moves X and Y together to the Z collision-free center. Only after both
        /// have arrived does it sweep Z on the calling thread.
        /// </summary>
        private void MoveZ(Bot bot, TimeControl ctrl)
        {
            Action moveZUp = () => bot.MoveZ(bot.ZRange.Max, velocityZ);
            Action moveZDown = () => bot.MoveZ(bot.ZRange.Min, velocityZ);

            bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);

            var stageMoveToZCenter = Task.Run(() => bot.MoveX(Bot.SpecialXYPositions.ZCollisionFreeCenter, velocityX));
            var headMoveToZCenter = Task.Run(() => bot.MoveY(Bot.SpecialXYPositions.ZCollisionFreeCenter, velocityY));

            Task.WhenAll(stageMoveToZCenter, headMoveToZCenter).Wait();

            MoveAxis(moveZDown, moveZUp, ctrl, Instructions.MoveZ);
        }

        /// <summary>
        /// Alternates move1 and move2, pausing 5 s after each. The instruction is checked only
        /// before each pair, so a phase change is noticed after a full back-and-forth. A cancel
        /// ends the sweep within about 100 ms of a pause.
        /// </summary>
        private void MoveAxis(Action move1, Action move2, TimeControl ctrl, Instructions instruction)
        {
            while (ctrl.Instruction == instruction)
            {
                move1();
                if (!SpinSleep(SleepTime))
                {
                    return;
                }

                move2();
                if (!SpinSleep(SleepTime))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns false as soon as isAborted is seen and true after the full time. For example,
        /// 5000 ms takes 50 steps of 100 ms.
        /// </summary>
        private bool SpinSleep(int sleepTime)
        {
            var slept = 0;
            while (slept < sleepTime)
            {
                slept += 100;
                Thread.Sleep(100);
                if (isAborted)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Turns wall-clock time since the first tick into the current phase. The timer callback
        /// writes it, and the motion loops read it.
        /// </summary>
        private class TimeControl
        {
            private const int Minutes = 60;

            private DateTime lastTick;
            private readonly double durationSeconds;
            /// <summary>
            /// MinValue marks "no tick yet", so elapsed time counts from the first tick, not from
            /// construction.
            /// </summary>
            private DateTime firstTick = DateTime.MinValue;

            public TimeControl(TimeSpan duration)
            {
                this.durationSeconds = duration.TotalSeconds;
            }

            public uint ElapsedSeconds { get; private set; }

            public Instructions Instruction { get; private set; }
            public void Tick()
            {
                this.lastTick = DateTime.Now;
                if (this.firstTick == DateTime.MinValue)
                {
                    this.firstTick = this.lastTick;
                }

                // The cast truncates to whole seconds.
                ElapsedSeconds = (uint)(lastTick - firstTick).TotalSeconds;
                // Stops once more than durationSeconds have passed, e.g. at 3601 s for 60 minutes.
                if (ElapsedSeconds > durationSeconds)
                {
                    Instruction = Instructions.Stop;
                    return;
                }

                // Works in 600 s cycles: seconds 0 to 300 of each cycle give MoveZ, and 301 to 599
                // give MoveXY. For example, 420 s gives 420 > 300, so MoveXY; 650 s gives 50, so
                // MoveZ.
                if(ElapsedSeconds % (10 * Minutes) > 5 * Minutes)
                {
                    Instruction = Instructions.MoveXY;
                    return;
                }

                Instruction = Instructions.MoveZ;
            }
        }
    }
}

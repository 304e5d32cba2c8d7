/*
 * Prints a set of parallel dispensed lines around the stage's current XY position. GenerateLines
 * lays out the line geometry relative to that position from the grid settings and rotation. Print
 * then turns each line into a four-step bot script with GenerateConfig and runs it through
 * RunSingleLinePrintConfig while holding the bot lock. Settings live in GeneralConfig (approach
 * and pressure) and GridConfigEditor (grid shape), both created once on the first PrepareUI.
 * Cancel runs whatever cancelAction the current script phase has installed and sets a flag that
 * turns into an exception once idle pressure is restored.
 */
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telvanex.Actions
{
    /// <summary>
    /// Lets the user print a grid of parallel lines.
    /// </summary>
    public class LinePrinting : ActionBase
    {
        public LinePrinting() : this("Dispensing") { }

        /// <summary>
        /// Protected so derived actions can pass their own name. Restoring the position after
        /// printing is on by default and can be cleared by a subclass constructor.
        /// </summary>
        protected LinePrinting(string name) : base(name)
        {
            SupportsCancellation = true;
            // Cancel is routed through the root dispatcher; RunSingleLinePrintConfig enables the
            // command only while a line script is running.
            CancelCmd = new ManualDelegateCommand(_ => Cancel(), RootDispatcherFetcher.RootDispatcher);
            restorePosition = true;
        }

        /// <summary>
        /// Geometry of one line relative to the print origin, plus the speed and pressure chosen
        /// for it; absolute positions come from adding the origin.
        /// </summary>
        protected class Line
        {
            public Vector2D RelStartPos { get; set; }

            public Vector2D RelEndPos { get; set; }

            public Velocity Speed { get; set; }

            public Pressure Pressure { get; set; }

            public Pos2D GetAbsStartPos(Pos2D origin)
            {
                return origin + RelStartPos;
            }

            public Pos2D GetAbsEndPos(Pos2D origin)
            {
                return origin + RelEndPos;
            }
        }

        public ICommand ShowConfigDialogCmd { get; protected set; }

        public SettingsListVM GeneralConfig { get; protected set; }

        /// <summary>
        /// Raises a change notification on set because InitFields replaces the whole editor object,
        /// and bound views must follow the new instance.
        /// </summary>
        public GridConfigVm GridConfigEditor
        {
            get
            {
                return gridConfigEditor;
            }
            protected set
            {
                gridConfigEditor = value;
                NotifyPropertyChanged(nameof(GridConfigEditor));
            }
        }

        /// <summary>
        /// Grid-shape settings edited in the configuration dialog. Edits go to a clone and come
        /// back through CopyFrom, so this instance keeps its QuantifiedValue objects and only their
        /// values change.
        /// </summary>
        public class GridConfigVm : System.ComponentModel.INotifyPropertyChanged
        {
            protected Range<Pressure> pressureRange;

            protected QuantifiedValueVelocity lineSpeed;

            protected QuantifiedValuePressure linePressure;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            public GridConfigVm(Range<Pressure> pressureRange)
            {
                this.pressureRange = pressureRange;
                Title = "Configuration";
                // The count is limited to 1 through 1000; a count of 1 gives a grid of zero
                // height.
                LineCount = new QuantifiedValueType<int>("Line Count", 5, new Range<int>(1, 1000));
                lineSpeed = new QuantifiedValueVelocity("Print Speed", Velocity.FromDistance(Length.FromMicrometer(10.0)));
                LineWidth = new QuantifiedValueLength("Line Length", Length.FromMicrometer(100.0));
                LineShift = new QuantifiedValueLength("Line Shift", Length.FromMicrometer(10.0));
                // The 20 mbar default is clamped into the controller's pressure range, so the
                // initial value always lies inside it.
                linePressure = new QuantifiedValuePressure("Pressure", pressureRange.Coerce(Pressure.FromMillibar(20.0)) , pressureRange);
                // Only the three shape settings feed Summary, so changes to speed or pressure do
                // not refresh it.
                LineCount.PropertyChanged += (_, __) => UpdateSummary();
                LineWidth.PropertyChanged += (_, __) => UpdateSummary();
                LineShift.PropertyChanged += (_, __) => UpdateSummary();
                Settings = new SettingsListVM { LineCount, LineWidth, LineShift, lineSpeed, linePressure };
                UpdateSummary();
            }

            public string Title { get; protected set; }

            public string Summary { get; private set; }

            public SettingsListVM Settings { get; }

            public QuantifiedValueType<int> LineCount { get; protected set; }

            public QuantifiedValueLength LineWidth { get; protected set; }

            public QuantifiedValueLength LineShift { get; protected set; }

            /// <summary>
            /// Copies values field by field instead of swapping objects, which keeps existing
            /// bindings to Settings intact; setting the three shape values here also refreshes
            /// Summary through the handlers.
            /// </summary>
            public virtual void CopyFrom(GridConfigVm from)
            {
                LineCount.QuantifiedValue = from.LineCount.QuantifiedValue;
                lineSpeed.QuantifiedValue = from.lineSpeed.QuantifiedValue;
                LineWidth.QuantifiedValue = from.LineWidth.QuantifiedValue;
                LineShift.QuantifiedValue = from.LineShift.QuantifiedValue;
                linePressure.QuantifiedValue = from.linePressure.QuantifiedValue;
            }

            /// <summary>
            /// Builds a fresh instance over the same pressure range and copies the current values
            /// into it, giving the dialog a copy it can edit or discard.
            /// </summary>
            public virtual GridConfigVm Clone()
            {
                GridConfigVm tempGridConfig = new GridConfigVm(pressureRange);
                tempGridConfig.CopyFrom(this);
                return tempGridConfig;
            }

            protected void UpdateSummary()
            {
                // The second size is the distance from the first line to the last: 5 lines at a 10
                // µm shift give 10 µm × 4 = 40 µm.
                Summary = String.Format("{0} lines ({1} x {2})", LineCount.QuantifiedValue, LineWidth.QuantifiedValue, LineShift.QuantifiedValue * (LineCount.QuantifiedValue - 1));

                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Summary)));
            }

            /// <summary>
            /// The base version ignores lineIndex and gives every line the same pressure; overrides
            /// can vary it per line.
            /// </summary>
            public virtual Pressure GetPressure(int lineIndex)
            {
                return linePressure.QuantifiedValue;
            }

            public virtual Velocity GetSpeed(int lineIndex)
            {
                return lineSpeed.QuantifiedValue;
            }
        }

        protected const string TagForwards = "fwd";
        protected const string TagBeginMoveXY = "beginxy";
        protected const string TagKeepSetpoint = "keepsp";
        protected const string TagBackwards = "bwd";

        /// <summary>
        /// Set after the first InitFields so that the setting objects created there, and any user
        /// edits to them, survive later PrepareUI calls.
        /// </summary>
        protected bool fieldsInitialized;

        /// <summary>
        /// Set by Cancel and reset at the start of each PerformAction; RunSingleLinePrintConfig
        /// checks it after every line.
        /// </summary>
        protected bool cancelled;

        /// <summary>
        /// When true, Print moves the stage back to the origin after the last line.
        /// </summary>
        protected bool restorePosition;

        /// <summary>
        /// Undo step for the running line script. It is replaced as the script moves through its
        /// phases and cleared once the script ends.
        /// </summary>
        protected Action cancelAction;

        protected Range<Pressure> pressureRange;

        protected GridConfigVm gridConfigEditor;

        protected QuantifiedValueDeflection setpoint;

        protected QuantifiedValueVelocity approachSpeed;

        protected QuantifiedValueLength retractDistance;

        protected QuantifiedValuePressure idlePressure;

        protected QuantifiedValueAngle rotation;

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            e.DeviceManager.EnsureBotIsPresent();
            e.DeviceManager.EnsurePressureControllerIsReady();
            if (!fieldsInitialized)
            {
                InitFields(e.DeviceManager.PressureController, e.DeviceManager.Bot);
                fieldsInitialized = true;
            }
            // Refreshed from the controller on every preparation, overwriting any earlier edit of
            // the field.
            idlePressure.QuantifiedValue = e.DeviceManager.PressureController.IdlePressure.QuantifiedValue;
            Description = new LinePrintingDescription();
        }

        /// <summary>
        /// Creates the setting objects from the current controller state; PrepareUI calls it only
        /// once per action instance.
        /// </summary>
        protected virtual void InitFields(PressureController pressureController, IStageController stageController)
        {
            pressureRange = pressureController.PressureRange;
            setpoint = new QuantifiedValueDeflection("Setpoint", stageController.ActiveConfiguration.DefaultSetpoint.QuantifiedValue);
            idlePressure = new QuantifiedValuePressure("Idle Pressure", pressureController.IdlePressure.QuantifiedValue, pressureRange);
            approachSpeed = new QuantifiedValueVelocity("Approach Speed", Velocity.FromDistance(Length.FromMicrometer(10.0)));
            retractDistance = new QuantifiedValueLength("Retract Distance", Length.FromMicrometer(20.0));
            rotation = new QuantifiedValueAngle("Rotation", Angle.FromDegrees(0.0));
            GeneralConfig = new SettingsListVM
            {
                setpoint,
                idlePressure,
                approachSpeed,
                retractDistance,
                rotation
            };
            GridConfigEditor = new GridConfigVm(pressureRange);
            ShowConfigDialogCmd = new DelegateCommand(_ => ShowGridDialog());
        }

        protected override void PrepareBusyUI(Environment e)
        {
            base.PrepareBusyUI(e);
            Description = new DefaultBusyDescription();
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotAxesAreReady();
            cancelled = false;
            e.DeviceManager.Bot.SetBuffer5Mode(PPI.Buffer5Mode.SignalFast);
            Print(e.DeviceManager.Bot, e.DeviceManager.PressureController);
        }

        protected void Print(Bot bot, PressureController pressureController)
        {
            // The origin is read once, before any move. Every line position is relative to it, so
            // the grid lies around the point where the stage stood when the action began.
            Pos2D origin = bot.GetCurrentStagePos().ToXY();
            pressureController.SetPressure(idlePressure.QuantifiedValue);
            // Converted to an absolute deflection once and reused for every line.
            Deflection absSetpoint = bot.ToAbsVDeflection(setpoint.QuantifiedValue);
            List<Line> lines = GenerateLines();
            // The lock is held across all lines and the return move.
            using (bot.Lock())
            {
                for (int idx = 0; idx < lines.Count; idx++)
                {
                    Line line = lines[idx];
                    bot.MoveXY(line.GetAbsStartPos(origin));
                    var config = GenerateConfig(bot, absSetpoint, line.GetAbsEndPos(origin), line.Speed);
                    RunSingleLinePrintConfig(bot, pressureController, config, idx);
                }
                if (restorePosition) bot.MoveXY(origin);
            }
        }

        /// <summary>
        /// Builds one line's script as four tagged steps run in order: a Z move toward
        /// bot.ZRange.Min with a deflection limit trigger at the setpoint voltage, the start of the
        /// XY move to the line end, the setpoint-holding step with a move-finished trigger, and a
        /// relative retract. RunSingleLinePrintConfig uses the tags to wait for particular steps to
        /// begin.
        /// </summary>
        protected List<Tuple<string, string>> GenerateConfig(Bot bot, Deflection setpoint, Pos2D endPos, Velocity speed)
        {
            string fwd = BotScriptingHelper.LinAbs(bot.ZRange.Min, approachSpeed.QuantifiedValue,
                                                                    BotScriptingHelper.RetractOnSignalTrigger(),
                                                                    BotScriptingHelper.LimitTrigger(setpoint.ToVolts(), 
                                                                    BotScriptingHelper.LimitTriggerSignals.Deflection));
            string beginMove = BotScriptingHelper.BeginMoveXY(endPos.X, endPos.Y, speed);
            string keepSp;
            // If either gain is missing from the active configuration, both are replaced by the
            // fixed gains -0.001 and -0.0005.
            if (bot.ActiveConfiguration.PGainF == null || bot.ActiveConfiguration.IGainF == null)
            {
                keepSp = BotScriptingHelper.KeepSp(setpoint.ToVolts(), -0.001, -0.0005, 0.0,
                                                   BotScriptingHelper.RetractOnSignalTrigger(),
                                                   BotScriptingHelper.MoveFinishedTrigger(true, true, false));
            }
            else
            {
                keepSp = BotScriptingHelper.KeepSp(setpoint.ToVolts(), bot.ActiveConfiguration.PGainF.QuantifiedValue, bot.ActiveConfiguration.IGainF.QuantifiedValue, 0.0,
                                                   BotScriptingHelper.RetractOnSignalTrigger(),
                                                   BotScriptingHelper.MoveFinishedTrigger(true, true, false));
            }
            string bwd = BotScriptingHelper.LinRel(retractDistance.QuantifiedValue, approachSpeed.QuantifiedValue, BotScriptingHelper.RetractOnSignalTrigger());
            return new List<Tuple<string, string>>
            {
                Tuple.Create(fwd, TagForwards),
                Tuple.Create(beginMove, TagBeginMoveXY),
                Tuple.Create(keepSp, TagKeepSetpoint),
                Tuple.Create(bwd, TagBackwards),
            };
        }

        /// <summary>
        /// Runs one line's script and blocks until it ends. Pressure rises to the line's value only
        /// after the XY move has begun and drops back to idle when the retract begins, so print
        /// pressure is applied only while the stage travels along the line.
        /// </summary>
        protected void RunSingleLinePrintConfig(Bot bot, PressureController pressureController, List<Tuple<string, string>> config, int lineIndex)
        {
            CurrentState = $"Processing line {lineIndex + 1} of {GridConfigEditor.LineCount.QuantifiedValue}...";
            bot.DisableBacklashCompensation();
            try
            {
                bot.RunSpec(config, Bot.SpecRecordingOptions.DontRecord);
                // Before the move starts, cancelling only resets the bot signal.
                cancelAction = () => bot.SetSignal(0);
                CancelCmd.Enable();
                // wait for target pos move begin
                bot.WaitForActionBegin(TagBeginMoveXY);
                pressureController.SetPressure(GridConfigEditor.GetPressure(lineIndex));
                // wait for approach
                cancelAction = () =>
                {
                    pressureController.SetPressure(idlePressure.QuantifiedValue);
                    bot.SetSignal(0);
                    bot.StopMoveX();
                    bot.StopMoveY();
                };
                bot.WaitForActionBegin(TagBackwards);
                cancelAction = () => bot.SetSignal(0);
                pressureController.SetPressure(idlePressure.QuantifiedValue);
                // wait for retract
                bot.WaitForScriptEnd();
                cancelAction = null;
                CancelCmd.Disable();
            }
            finally
            {
                // Idle pressure and backlash compensation are restored on every exit path. The
                // nested try re-enables backlash compensation even if setting the pressure throws.
                try
                {
                    pressureController.SetPressure(idlePressure.QuantifiedValue);
                }
                finally
                {
                    bot.EnableBacklashCompensation();
                }
            }
            // Cancellation is raised only here, after cleanup has run, and the exception ends
            // Print's loop over the remaining lines.
            if (cancelled) throw new Exception("Aborted due to user request.");
        }

        /// <summary>
        /// Lines are centred on the origin. With 5 lines, a 10 µm shift and a 100 µm length, the
        /// height is 40 µm, and the lines run from x −50 to 50 µm at y −20, −10, 0, 10 and 20 µm.
        /// Each line is then rotated about the origin.
        /// </summary>
        protected virtual List<Line> GenerateLines()
        {
            List<Line> lines = new List<Line>();
            Length height = GridConfigEditor.LineShift.QuantifiedValue * (GridConfigEditor.LineCount.QuantifiedValue - 1);
            Length width = GridConfigEditor.LineWidth.QuantifiedValue;
            Vector2D origin = new Vector2D(Length.Zero, Length.Zero);
            Length halfWidth = width / 2d;
            Length halfHeight = height / 2d;
            Length yShift = GridConfigEditor.LineShift.QuantifiedValue;

            for (int idx = 0; idx < GridConfigEditor.LineCount.QuantifiedValue; idx++)
            {
                Length y = yShift * idx - halfHeight;
                Vector2D start = new Vector2D(halfWidth * -1d, y);
                Vector2D end = new Vector2D(halfWidth, y);
                lines.Add(new Line
                {
                    RelStartPos = Rotate(rotation.QuantifiedValue, start, origin),
                    RelEndPos = Rotate(rotation.QuantifiedValue, end, origin),
                    Pressure = GridConfigEditor.GetPressure(idx),
                    Speed = GridConfigEditor.GetSpeed(idx)
                });
            }
            return lines;
        }

        /// <summary>
        /// Applies the standard 2D rotation matrix about center; at 90° the point (50, −20) becomes
        /// (20, 50).
        /// </summary>
        private Vector2D Rotate(Angle angle, Vector2D vector, Vector2D center)
        {
            double rad = angle.ToRadians();
            Vector2D vect = vector - center;
            return new Vector2D(
                Math.Cos(rad) * vect.X - Math.Sin(rad) * vect.Y + center.X,
                Math.Sin(rad) * vect.X + Math.Cos(rad) * vect.Y + center.Y
            );
        }

        /// <summary>
        /// Runs the current phase's cancel step once and clears it, so a repeated cancel does
        /// nothing beyond setting the flag again.
        /// </summary>
        protected void Cancel()
        {
            cancelled = true;
            cancelAction?.Invoke();
            cancelAction = null;
        }

        /// <summary>
        /// Edits are made on a clone, so dismissing the dialog leaves the current settings
        /// untouched; only a true dialog result copies them back.
        /// </summary>
        protected void ShowGridDialog()
        {
            GridConfigVm tempGridConfig = GridConfigEditor.Clone();
            var control = new ContentPresenter()
            {
                Content = tempGridConfig.Settings,
                MinWidth = 300
            };
            var vm = new DefaultModalContentManager();
            // DialogManager may block when assigned the UserInterfaceThread
            // to avoid deadlocks the dialog is created and shown from ThreadPool.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (ModalDialogManager.GetInstance().ShowDialog(tempGridConfig.Title, control, vm))
                {
                    GridConfigEditor.CopyFrom(tempGridConfig);
                }
            });
        }
    }
}

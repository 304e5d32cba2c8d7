/*
 * Calibration variant of line printing. Every line starts at the same X offset, and successive
 * lines step downward by the line shift. The grid settings add per-line pressure and speed
 * increments, so each line tests a different combination. No rotation setting is created, and the
 * stage stays at the end of the last line instead of returning to the origin.
 */
using Telvanex.Devices;
using Telvanex.Shared.Units;
using System.Collections.Generic;
using System;

namespace Telvanex.Actions
{
    /// <summary>
    /// Prints lines with stepwise increasing pressure and speed for calibration.
    /// </summary>
    public class LinePrintingCalibration : LinePrinting
    {
        public LinePrintingCalibration() : base("Dispensing Calibration")
        {
            // Runs after the base constructor and overrides its default of true.
            restorePosition = false;
        }

        /// <summary>
        /// Repeats the base setup without the rotation setting and with the calibration editor in
        /// place of the plain grid editor.
        /// </summary>
        protected override void InitFields(PressureController pressureController, IStageController stageController)
        {
            pressureRange = pressureController.PressureRange;
            setpoint = new QuantifiedValueDeflection("Setpoint", stageController.ActiveConfiguration.DefaultSetpoint.QuantifiedValue);
            idlePressure = new QuantifiedValuePressure("Idle Pressure", pressureController.IdlePressure.QuantifiedValue, pressureRange);
            approachSpeed = new QuantifiedValueVelocity("Approach Speed", Velocity.FromDistance(Length.FromMicrometer(10.0)));
            retractDistance = new QuantifiedValueLength("Retract Distance", Length.FromMicrometer(20.0));
            GeneralConfig = new SettingsListVM
            {
                setpoint,
                idlePressure,
                approachSpeed,
                retractDistance
            };
            GridConfigEditor = new GridCalibrationConfigVm(pressureRange);
            ShowConfigDialogCmd = new DelegateCommand(_ => ShowGridDialog());
        }

        /// <summary>
        /// Lines run from x 0 to the line length, starting at the origin and stepping downward by
        /// the shift each time. With a 10 µm shift, line index 2 lies at y −20 µm.
        /// </summary>
        protected override List<Line> GenerateLines()
        {
            List<Line> lines = new List<Line>();
            Vector2D start = new Vector2D(Length.Zero, Length.Zero);

            for (int idx = 0; idx < GridConfigEditor.LineCount.QuantifiedValue; idx++)
            {
                lines.Add(new Line
                {
                    RelStartPos = start,
                    RelEndPos = new Vector2D(GridConfigEditor.LineWidth.QuantifiedValue, start.Y),
                    Pressure = GridConfigEditor.GetPressure(idx),
                    Speed = GridConfigEditor.GetSpeed(idx)
                });
                start = new Vector2D(start.X, start.Y + GridConfigEditor.LineShift.QuantifiedValue * -1.0);
            }
            return lines;
        }

        /// <summary>
        /// Adds increments that grow linearly with the line index on top of the base pressure and
        /// speed.
        /// </summary>
        public class GridCalibrationConfigVm : GridConfigVm
        {
            protected QuantifiedValuePressure pressureIncrement;

            protected QuantifiedValueVelocity velocityIncrement;

            public GridCalibrationConfigVm(Range<Pressure> pressureRange) : base(pressureRange)
            {
                Title = "Calibration";
                // The zero default is clamped into the pressure range, like the base pressure.
                pressureIncrement = new QuantifiedValuePressure("Pressure Increment", pressureRange.Coerce(Pressure.FromMillibar(0.0)), pressureRange);
                Settings.Add(pressureIncrement);
                velocityIncrement = new QuantifiedValueVelocity("Speed Increment", Velocity.FromDistance(Length.Zero));
                Settings.Add(velocityIncrement);
            }

            public override void CopyFrom(GridConfigVm from)
            {
                base.CopyFrom(from);
                // Increments are copied only when the source is also a calibration config;
                // otherwise they keep their current values.
                if (from is GridCalibrationConfigVm calibConfig)
                {
                    pressureIncrement.QuantifiedValue = calibConfig.pressureIncrement.QuantifiedValue;
                    velocityIncrement.QuantifiedValue = calibConfig.velocityIncrement.QuantifiedValue;
                }
            }

            public override GridConfigVm Clone()
            {
                GridCalibrationConfigVm tempGridConfig = new GridCalibrationConfigVm(pressureRange);
                tempGridConfig.CopyFrom(this);
                return tempGridConfig;
            }

            /// <summary>
            /// Adds increment × index in millibar. A base of 20 mbar with a 5 mbar increment gives
            /// 35 mbar for line index 3.
            /// </summary>
            public override Pressure GetPressure(int lineIndex)
            {
                return Pressure.FromMillibar(base.GetPressure(lineIndex).ToMillibar()+ pressureIncrement.QuantifiedValue.ToMillibar() * lineIndex);
            }

            /// <summary>
            /// Uses the same scheme on the distance part of the speed. A base of 10 µm with a 2 µm
            /// increment gives 18 µm for line index 4.
            /// </summary>
            public override Velocity GetSpeed(int lineIndex)
            {
                return Velocity.FromDistance(base.GetSpeed(lineIndex).Distance + velocityIncrement.QuantifiedValue.Distance * lineIndex);
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvanex.Base.Commands;
using Telvanex.Classes;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// View model of the substrate tool. Substrate coordinates are rotated by the worktable's substrate
    /// angle about the substrate origin: stage = origin + Rotate(substrate, angle), as the print jobs place them.
    /// </summary>
    public class StageControl : INotifyPropertyChanged
    {
        /// <summary>A move counts as reached when the camera ends within this distance of the target.</summary>
        private const double ReachedToleranceMicrometer = 1;

        private readonly FunctionsForNavigation functionsNavigation;
        private readonly IStageController stageController;
        private readonly Worktable.Worktable worktable;
        private readonly FunctionsToShareBetweenComponents sharedFunctions;
        private string xAxisInput2 = "0";
        private string yAxisInput2 = "0";

        public StageControl(FunctionsForNavigation functionsNavigation, IStageController stageController, Worktable.Worktable worktable,
            InstrumentController.InstrumentController instrumentController, FunctionsToShareBetweenComponents sharedFunctions, ToolPool toolPool)
        {
            this.functionsNavigation = functionsNavigation;
            this.stageController = stageController;
            this.worktable = worktable;
            this.sharedFunctions = sharedFunctions;
            ResetOriginCmd = new DelegateCmdNoParam(() =>
            {
                worktable.SetSubstrateOffsetAndAngle(worktable.DefaultSubstrateOffset, worktable.DefaultSubstrateAngle, true);
                InitStageControl();
            });
            MoveCmd = new DelegateCmdNoParam(() =>
            {
                if (double.TryParse(XAxisInput2, NumberStyles.Float, CultureInfo.CurrentCulture, out double x)
                    && double.TryParse(YAxisInput2, NumberStyles.Float, CultureInfo.CurrentCulture, out double y))
                    Task.Run(() => MoveToSubstrateCoordinate(new Pos2D(Length.FromMicrometer(x), Length.FromMicrometer(y), worktable.SubstrateCoordinates)));
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand ResetOriginCmd { get; }
        public ICommand MoveCmd { get; }

        /// <summary>Target X in µm for MoveCmd.</summary>
        public string XAxisInput2
        {
            get => xAxisInput2;
            set { xAxisInput2 = value; NotifyPropertyChanged(); }
        }

        /// <summary>Target Y in µm for MoveCmd.</summary>
        public string YAxisInput2
        {
            get => yAxisInput2;
            set { yAxisInput2 = value; NotifyPropertyChanged(); }
        }

        public string Origin => worktable.SubstrateCoordinates == null ? string.Empty : worktable.GetSubstrateOriginInStage().ToString();
        public string AngleInDegrees => worktable.AngleSetInStageControl.ToDegrees().ToString("F4", CultureInfo.CurrentCulture);

        /// <summary>Refreshes the shown substrate origin and angle from the worktable.</summary>
        public void InitStageControl()
        {
            NotifyPropertyChanged(nameof(Origin));
            NotifyPropertyChanged(nameof(AngleInDegrees));
        }

        public bool MoveToSubstrateCoordinate(Pos2D target) => MoveToSubstrateCoordinate(target, out _);

        /// <summary>
        /// Moves the top camera over <paramref name="target"/> (substrate coordinates); <paramref name="endPosition"/>
        /// is where it ended, in substrate coordinates. False when it did not reach the target (e.g. out of range).
        /// </summary>
        public bool MoveToSubstrateCoordinate(Pos2D target, out Pos2D endPosition)
        {
            Vector2D origin = worktable.GetSubstrateOriginInStage();
            Pos2D rotated = sharedFunctions.Rotate(target.X.ToMicrometer(), target.Y.ToMicrometer(), Vector2D.Zero, worktable.AngleSetInStageControl, worktable.StageCoordinates);
            functionsNavigation.GoToTravelHeightAndMove(rotated + origin);

            Pos3D stage = stageController.GetCurrentStagePos();
            endPosition = ConvertCameraToSubstrateCoordinates(stage.X + worktable.TopCameraOffset.X, stage.Y + worktable.TopCameraOffset.Y);
            double dx = (endPosition.X - target.X).ToMicrometer(), dy = (endPosition.Y - target.Y).ToMicrometer();
            return Math.Sqrt(dx * dx + dy * dy) <= ReachedToleranceMicrometer;
        }

        /// <summary>Substrate coordinates of the stage point (<paramref name="x"/>, <paramref name="y"/>) under the camera.</summary>
        public Pos2D ConvertCameraToSubstrateCoordinates(Length x, Length y)
        {
            Vector2D origin = worktable.GetSubstrateOriginInStage();
            return sharedFunctions.Rotate((x - origin.X).ToMicrometer(), (y - origin.Y).ToMicrometer(), Vector2D.Zero,
                Angle.FromRadians(-worktable.AngleSetInStageControl.ToRadians()), worktable.SubstrateCoordinates);
        }

        /// <summary>
        /// Turns the substrate frame by <paramref name="angle"/> more and places it so that <paramref name="nominalPos"/>
        /// (substrate coordinates) lies at <paramref name="measuredPos"/>.
        /// </summary>
        public void SetNewRootCoordinatesAngle(Pos2D measuredPos, Pos2D nominalPos, Angle angle)
        {
            Angle newAngle = Angle.FromRadians(worktable.AngleSetInStageControl.ToRadians() + angle.ToRadians());
            Pos2D measured = measuredPos.To(worktable.StageCoordinates);
            Pos2D rotated = sharedFunctions.Rotate(nominalPos.X.ToMicrometer(), nominalPos.Y.ToMicrometer(), Vector2D.Zero, newAngle, worktable.StageCoordinates);
            worktable.SetSubstrateOffsetAndAngle(new Vector2D(measured.X - rotated.X, measured.Y - rotated.Y), newAngle, true);
            InitStageControl();
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

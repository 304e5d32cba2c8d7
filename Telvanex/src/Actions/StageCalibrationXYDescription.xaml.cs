/*
 * Lets the user jog the bot in XY around a chosen reference position while keeping a running XY
 * correction. The constructor stores the bot, the reference positions and the camera coordinate
 * system, then sets the totals from that system's origin. Moving to a selected position converts
 * it into camera coordinates, retracts Z, drives XY and creates the navigation view model once.
 * That view model is given this control as its navigation target, and each relative step moves the
 * bot and subtracts the step from the totals. Errors from bot calls are shown in ErrorMessage
 * instead of being thrown.
 */
using Telvanex.Base.Commands;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Actions
{
    /// <summary>
    /// Interaction logic for StageCalibrationXYDescription.xaml
    /// </summary>
    public partial class StageCalibrationXYDescription : UserControl, INavigate<Length>, INotifyPropertyChanged
    {
        private readonly Bot bot;

        /// <summary>
        /// Set from the list box selection; it stays null until the user picks an entry, and Reset
        /// and CanReset depend on it.
        /// </summary>
        private StageCalibrationXYDescription.ReferencePositions currentRefPos;



        public event PropertyChangedEventHandler PropertyChanged;

        private Length totalCorrectionX;
        /// <summary>
        /// Starts at the X of the camera origin in root coordinates and drops by each horizontal
        /// step: a 1 mm start and a +0.1 mm step give 0.9 mm.
        /// </summary>
        public Length TotalCorrectionX
        {
            get { return this.totalCorrectionX; }
            set
            {
                this.totalCorrectionX = value;
                NotifyPropertyChanged();
            }
        }

        private Length totalCorrectionY;
        public Length TotalCorrectionY
        {
            get { return totalCorrectionY; }
            set
            {
                totalCorrectionY = value;
                NotifyPropertyChanged();
            }
        }

        private string errorMessage;
        /// <summary>
        /// Filled from exceptions caught in MoveToRef and MoveRelative; nothing here clears it
        /// after a later successful move.
        /// </summary>
        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;
                NotifyPropertyChanged();
            }
        }

        private IEnumerable<ReferencePositions> refPos;
        public IEnumerable<ReferencePositions> RefPos
        {
            get { return refPos; }
            set { refPos = value; NotifyPropertyChanged(); }
        }

        private NavigationArrowsLengthVM navigationVM;
        public NavigationArrowsLengthVM NavigationVM
        {
            get { return navigationVM; }
            set
            {
                // Assigning the same value raises no events.
                if (Object.Equals(navigationVM, value))
                    return;
                this.navigationVM = value;
                this.NotifyPropertyChanged();
                // IsAdjusting is computed from the field, so its change must be raised here as
                // well.
                this.NotifyPropertyChanged(nameof(this.IsAdjusting)); 
            }

        }
        /// <summary>
        /// True from the first move to a reference position that gets past the bot calls until
        /// Dispose clears the view model.
        /// </summary>
        public bool IsAdjusting { get { return this.navigationVM != null; } }
        public DelegateCmdBase MoveToRefPosCmd { get; }

        private readonly CoordinateSystem initialCameraCoordinates;

        public StageCalibrationXYDescription(Bot bot, IEnumerable<ReferencePositions> referencePositions, CoordinateSystem initialCameraCoordinates)
        {
            InitializeComponent();

            this.bot = bot;
            this.RefPos = referencePositions;



            this.initialCameraCoordinates = initialCameraCoordinates;
            // Must run after initialCameraCoordinates is assigned, because it reads that field.
            this.ResetTotalCorrection();

            this.MoveToRefPosCmd = new DelegateCmd<ReferencePositions>(MoveToSelectedPos);
            NotifyPropertyChanged(nameof(MoveToRefPosCmd));
        }

        private void ResetTotalCorrection()
        {
            // The totals start as the camera system's origin expressed in root coordinates.
            Pos2D ip = this.initialCameraCoordinates.Origin.To(this.initialCameraCoordinates.Root);
            this.TotalCorrectionX = ip.X;
            this.TotalCorrectionY = ip.Y;
        }

        public void Dispose()
        {
            // Movement is stopped before the view model is dropped; clearing it raises the
            // IsAdjusting change.
            this.navigationVM?.StopMovement();
            this.NavigationVM = null;
        }

        public void MoveHorizontally(Length step)
        {
            MoveRelative(new Vector2D(step, Length.Zero));
        }

        public void MoveVertically(Length step)
        {
            MoveRelative(new Vector2D(Length.Zero, step));
        }

        public bool CanMoveHorizontally(Length step)
        {
            // No limit is checked here, so every step size the arrows offer is accepted.
            return true;
        }

        public bool CanMoveVertically(Length step)
        {
            return true;
        }

        public void Reset()
        {
            // Without a selected entry this does nothing; otherwise it drives back to that entry
            // and resets the totals.
            if (currentRefPos == null) return;
            this.MoveToSelectedPos(this.currentRefPos);
        }

        public bool CanReset()
        {
            return currentRefPos != null;
        }

        /// <summary>
        /// Initializes navigation view model.
        /// </summary>
        private void InitNavigation()
        {
            // Only the first successful move creates the view model; later moves reuse it without
            // restarting it.
            if (this.NavigationVM != null)
            {
                return;
            }

            // Step sizes are limited to 0.001 µm to 1 mm, with horizontal, vertical and reset
            // arrows enabled.
            this.NavigationVM = new NavigationArrowsLengthVM(this, new Range<Length>(Length.FromMicrometer(0.001), Length.FromMillimeter(1)), NavigationArrowDirection.Horizontal | NavigationArrowDirection.Vertical | NavigationArrowDirection.Reset);
            this.NavigationVM.StepSize = Length.FromMicrometer(100);

            this.NavigationVM.StartMovement();
        }

        /// <summary>
        /// Moves bot to selected reference position.
        /// </summary>
        /// <param name="param"><see cref="StageCalibrationXYDescription.ReferencePositions"/></param>
        private void MoveToSelectedPos(StageCalibrationXYDescription.ReferencePositions param)
        {
            // A null command parameter is ignored.
            if (param == null) return;

            this.MoveToRef(param.posCoordinates);
            // Runs even when MoveToRef caught an error, so the totals are reset whether or not the
            // bot moved.
            this.ResetTotalCorrection();
        }

        /// <summary>
        /// Moves bot to selected reference position.
        /// </summary>
        /// <param name="refPos"><seealso cref="Pos2D"/></param>
        private void MoveToRef(Pos2D refPos)
        {

            try
            {

                // The X and Y of the reference in the camera frame are reused unchanged as bot
                // coordinates.
                Pos2D camRefPos = refPos.To(initialCameraCoordinates);
                Pos2D refPosAsDesired = new Pos2D(camRefPos.X, camRefPos.Y, bot.CoordinateSystem);

                // Z is fully retracted before the XY travel starts.
                this.bot.MoveZ(Bot.SpecialZPositions.FullyRetracted);
                this.bot.MoveXY(refPosAsDesired);

                // init navigation view model
                this.InitNavigation();
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
            }
        }

        private void MoveRelative(Vector2D step)
        {
            try
            {
                // Target is the current stage XY plus the step.
                Pos2D newPos = this.bot.GetCurrentStagePos().ToXY() + step;
                this.bot.MoveXY(newPos);
                // Totals change only after MoveXY returns; a step of (0.1 mm, 0) lowers
                // TotalCorrectionX by 0.1 mm, while a failed move leaves both totals unchanged.
                this.TotalCorrectionX -= step.X;
                this.TotalCorrectionY -= step.Y;
            }
            catch (Exception ex)
            {
                this.ErrorMessage = ex.Message;
            }
        }

        private void refposlb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(e.Source is ListBox lb))
            {
                return;
            }

            // Any item that is not a ReferencePositions leaves currentRefPos null.
            this.currentRefPos = lb.SelectedItem as ReferencePositions;
            // Lets bound controls refresh the command's enabled state after the selection changes.
            this.MoveToRefPosCmd.RaiseCanExecuteChanged(this);
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// A named point shown in the list; ToString formats the coordinates with the "S" format.
        /// </summary>
        public class ReferencePositions
        {
            internal string posName;

            internal Pos2D posCoordinates;

            internal ReferencePositions(string name, Pos2D coordinates)
            {
                this.posName = name;
                this.posCoordinates = coordinates;
            }

            public override string ToString()
            {
                return $"{posName}: {posCoordinates.ToString("S")}";
            }


        }

    }
}

/*
 * Lets the user pick a target position on a plate and exposes a move command that drives the
 * worktable there. InitPos must run first: it snaps the initial point into the shape pattern to
 * get shapeOffset, stores the plate and patterns, and creates the two relative-position editors
 * that UpdateCoordinates reads. Changes to Mode, SelectedPoint and NameFormat all lead to
 * UpdateCoordinates, which writes XPos and YPos in plate coordinates, and MoveCmdArgs packs those
 * into the move request. The point-name list holds only pattern points that lie strictly inside
 * the worktable movement range, so a list position is turned back into a pattern index by skipping
 * the unreachable points.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Telvanex.Base.Commands;
using Telvanex.Base.Plates;
using Telvanex.Base.Utils;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
namespace Telvanex.Controls
{
    public class PlatePointChooserVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CloseRequested;

        /// <summary>
        /// Holds the generated names only weakly. Once nothing else references the list it may be
        /// collected, and PointNames rebuilds it on the next read. The reference starts empty, so
        /// the first read always builds the list.
        /// </summary>
        private readonly WeakReference<IList<string>> pointNames = new WeakReference<IList<string>>(null);

        private Pattern pointPattern;
        private Pattern shapePattern;
        private IPlate plate;
        /// <summary>
        /// Plate position of the shape cell that the initial point snapped into. Every mode adds
        /// its own offsets to this value.
        /// </summary>
        private PlatePos2D shapeOffset;
        /// <summary>
        /// A position in PointNames, not a pattern index. -1 means nothing is selected, and in
        /// SelectPoint mode it leaves XPos and YPos unchanged.
        /// </summary>
        private int selectedPointIndex = -1;
        private PlatePointChooserMode mode;
        private PlatePointNameFormat nameFormat;
        /// <summary>
        /// Null until the first InitPos call that detects a change, so RelativePos mode and
        /// OnModeChanged depend on InitPos having run.
        /// </summary>
        private PositionWrapper shapeRelX;
        private PositionWrapper shapeRelY;
        private System.Windows.Input.ICommand cancelCmd;
        private MoveCmdWrapper moveCmd;
        private readonly WorktableView worktableView;
        private readonly Worktable.Worktable worktable;

        public PlatePointChooserVM(WorktableView wView, Worktable.Worktable worktable, IPlate userPlate)
        {
            worktableView = wView;
            this.worktable = worktable;
            // The lambda reads MoveCmdArgs when the check runs, so the inner command's CanExecute
            // is judged against the current XPos and YPos.
            MoveCmd = new MoveCmdWrapper(worktableView.MoveCmd, () => MoveCmdArgs);
            CancelCmd = new DelegateCmdNoParam(Close);
        }

        public System.Windows.Input.ICommand MoveCmd
        {
            get { return moveCmd; }
            private set
            {
                moveCmd = (MoveCmdWrapper)value;
                NotifyPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand CancelCmd
        {
            get { return cancelCmd; }
            set { if (Equals(cancelCmd, value)) return; cancelCmd = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Built fresh on every read. UpdateCoordinates raises a change for this property so that
        /// bound parameters pick up the new target.
        /// </summary>
        public PlatePresenter.PlateMoveRequestArgs MoveCmdArgs
        {
            get
            {
                PlatePos2D pos = new PlatePos2D(XPos.QuantifiedValue, YPos.QuantifiedValue);
                return new PlatePresenter.PlateMoveRequestArgs(plate, pos, false);
            }
        }

        public QuantifiedValueLength XPos { get; } = new QuantifiedValueLength("X", Length.Zero);
        public QuantifiedValueLength YPos { get; } = new QuantifiedValueLength("Y", Length.Zero);

        public IList<string> PointNames
        {
            get
            {
                if (!pointNames.TryGetTarget(out IList<string> names))
                {
                    names = InitPointNames();
                    pointNames.SetTarget(names);
                }

                return names;
            }
        }

        public PositionWrapper ShapeRelX { get { return shapeRelX; } }
        public PositionWrapper ShapeRelY { get { return shapeRelY; } }

        public int SelectedPoint
        {
            get { return selectedPointIndex; }
            set
            {
                if (Equals(selectedPointIndex, value)) return;
                selectedPointIndex = value;
                UpdateCoordinates();
                NotifyPropertyChanged();
            }
        }

        public PlatePointChooserMode Mode { get { return mode; } set { if (Equals(mode, value)) return; mode = value; OnModeChanged(); NotifyPropertyChanged(); } }
        /// <summary>
        /// The change is announced before UpdateNames, so listeners already see the new format
        /// while the list is rebuilt and the selection is restored.
        /// </summary>
        public PlatePointNameFormat NameFormat { get { return nameFormat; } set { if (Equals(nameFormat, value)) return; nameFormat = value; NotifyPropertyChanged(); UpdateNames(); } }

        internal void InitPos(IPlate plate, Pattern shapePattern, Pattern pointPattern, PlatePos2D initialPoint)
        {
            // Snap the initial point into the shape pattern.
            shapePattern.SnapToPointInShape(initialPoint, out PlatePos2D shapeOffset);

            // The offset is compared in millimetres against a double.Epsilon tolerance. On the
            // first call the stored plate is null, so any non-null plate counts as a change.
            bool anythingChanged = this.plate != plate
                                || this.shapePattern != shapePattern
                                || this.pointPattern != pointPattern
                                || Math.Abs((this.shapeOffset.X - shapeOffset.X).ToMillimeter()) > double.Epsilon
                                || Math.Abs((this.shapeOffset.Y - shapeOffset.Y).ToMillimeter()) > double.Epsilon;

            this.plate = plate;
            this.shapePattern = shapePattern;
            this.pointPattern = pointPattern;
            this.shapeOffset = shapeOffset;
            if (anythingChanged)
            {
                InvalidatePointNames();
                // If the selection was already 0, this setter does nothing, which is why
                // UpdateCoordinates is called explicitly on the next line.
                SelectedPoint = 0;
                UpdateCoordinates();

                // A relative offset may reach half of the shape's repeat size on either side. A 9
                // mm repeat gives a range of -4.5 to 4.5 mm.
                Length xMax = this.shapePattern.Repeatable.Size.X / 2.0;
                Length yMax = this.shapePattern.Repeatable.Size.Y / 2.0;
                shapeRelX = new PositionWrapper(Length.Zero, new Range<Length>(-xMax, xMax));
                shapeRelX.PropertyChanged += Position_PropertyChanged;
                shapeRelY = new PositionWrapper(Length.Zero, new Range<Length>(-yMax, yMax));
                shapeRelY.PropertyChanged += Position_PropertyChanged;
                // Runs again now that the new editors exist, so RelativePos mode uses their zero
                // values.
                UpdateCoordinates();
                moveCmd.SetCanExecute(true);
            }
            else
            {
                // The inputs are unchanged, so unaccepted editor text is discarded and the last
                // accepted positions are shown again.
                shapeRelX.ReadValue();
                shapeRelY.ReadValue();
            }
        }

        /// <summary>
        /// Runs on every editor text change. The position changes only for valid text, but the move
        /// stays disabled while either editor holds an error.
        /// </summary>
        private void Position_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateCoordinates();
            moveCmd.SetCanExecute(shapeRelX.IsValid && shapeRelY.IsValid);
        }

        private void OnModeChanged()
        {
            UpdateCoordinates();
            // Leaving relative mode drops unaccepted text, so the editors show the offsets
            // actually in use.
            if (mode != PlatePointChooserMode.RelativePos)
            {
                shapeRelX.ReadValue();
                shapeRelY.ReadValue();
            }
        }

        private void InvalidatePointNames()
        {
            // Only drops the cache. The list is rebuilt lazily when a binding reads PointNames
            // after the notification.
            pointNames.SetTarget(null);
            NotifyPropertyChanged(nameof(PointNames));
        }

        /// <summary>
        /// The same list position is restored under the new format. That can map to a different
        /// cell.
        /// </summary>
        private void UpdateNames()
        {
            int pointIndex = SelectedPoint;
            // Clearing the selection first lets bound selectors release it before the list is
            // replaced. The restore then recomputes the coordinates under the new format's layout.
            SelectedPoint = -1;
            InvalidatePointNames();
            SelectedPoint = pointIndex;
        }

        private IList<string> InitPointNames()
        {
            // Names are produced in pattern-index order and only for attainable points, so list
            // position k is the k-th attainable index, which matches ToPatternIndex.
            List<string> names = new List<string>();

            switch (nameFormat)
            {
                case PlatePointNameFormat.Excel:
                {
                    // pointIndex + x gives the 0-based pattern index. With XRepetition 3, row 1
                    // checks indices 0 to 2 and row 2 checks 3 to 5.
                    int pointIndex = -1;
                    for (int y = 1; y <= pointPattern.YRepetition; y++)
                    {
                        string yName = PlateUtils.GetNameFromNumber(y);
                        for (int x = 1; x <= pointPattern.XRepetition; x++)
                            if (CheckIfPointIsAttainable(pointIndex + x))
                                names.Add($"{yName}{x}");
                        pointIndex += pointPattern.XRepetition;
                    }

                    break;
                }
                case PlatePointNameFormat.Coordinates:
                {
                    int pointIndex = -1;
                    for (int y = 1; y <= pointPattern.YRepetition; y++)
                    {
                        for (int x = 1; x <= pointPattern.XRepetition; x++)
                            if (CheckIfPointIsAttainable(pointIndex + x))
                                names.Add($"{y},{x}");
                        pointIndex += pointPattern.XRepetition;
                    }

                    break;
                }
                // Both numbered formats produce the same labels, 1 to N. They differ only in how
                // an index maps to a grid cell.
                case PlatePointNameFormat.RowFirstNumbered:
                case PlatePointNameFormat.ColumnFirstNumbered:
                {
                    int pointCount = pointPattern.XRepetition * pointPattern.YRepetition;
                    for (int i = 1; i <= pointCount; i++)
                        if (CheckIfPointIsAttainable(i - 1))
                            names.Add($"{i}");
                    break;
                }
            }

            return names;
        }

        private void UpdateCoordinates()
        {
            // A mode not listed here leaves XPos and YPos untouched but still raises the
            // MoveCmdArgs change.
            switch (mode)
            {
                case PlatePointChooserMode.SelectPoint:
                    UpdateCoordinatesFromPoint();
                    break;
                case PlatePointChooserMode.WellCenter:
                    XPos.QuantifiedValue = shapeOffset.X;
                    YPos.QuantifiedValue = shapeOffset.Y;
                    break;
                case PlatePointChooserMode.PatternCenter:
                    XPos.QuantifiedValue = shapeOffset.X + pointPattern.Position.X + pointPattern.BoundingBoxSize.X / 2.0;
                    YPos.QuantifiedValue = shapeOffset.Y + pointPattern.Position.Y + pointPattern.BoundingBoxSize.Y / 2.0;
                    break;
                case PlatePointChooserMode.RelativePos:
                    // The sum is taken in micrometres. An offset of X 12 mm plus a relative 1.5 mm
                    // gives 13.5 mm.
                    XPos.QuantifiedValue = Length.FromMicrometer(shapeOffset.X.ToMicrometer() + shapeRelX.ToMicrometer());
                    YPos.QuantifiedValue = Length.FromMicrometer(shapeOffset.Y.ToMicrometer() + shapeRelY.ToMicrometer());
                    break;
            }
            NotifyPropertyChanged(nameof(MoveCmdArgs));
        }

        private void UpdateCoordinatesFromPoint()
        {
            int patternIndex = ToPatternIndex(selectedPointIndex);
            // No selection, or a list position past the attainable points, leaves the coordinates
            // as they were.
            if (patternIndex < 0) return;

            int x;
            int y;
            switch (nameFormat)
            {
                case PlatePointNameFormat.Excel:
                case PlatePointNameFormat.Coordinates:
                case PlatePointNameFormat.RowFirstNumbered:
                    // In row-first order the index runs along X, and the first row maps to the
                    // highest Y cell. With XRepetition 3 and YRepetition 2, index 4 gives x = 1
                    // and y = 2 - 1 - 1 = 0.
                    x = patternIndex % pointPattern.XRepetition;
                    y = pointPattern.YRepetition - 1 - patternIndex / pointPattern.XRepetition;
                    break;
                case PlatePointNameFormat.ColumnFirstNumbered:
                    // In column-first order the index runs down a column from the top. With
                    // YRepetition 2, index 3 gives x = 1 and y = 0.
                    x = patternIndex / pointPattern.YRepetition;
                    y = pointPattern.YRepetition - 1 - patternIndex % pointPattern.YRepetition;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(nameFormat));
            }

            Length xCoord = shapeOffset.X + pointPattern.Position.X + pointPattern.XSpacing * x;
            Length yCoord = shapeOffset.Y + pointPattern.Position.Y + pointPattern.YSpacing * y;
            XPos.QuantifiedValue = xCoord;
            YPos.QuantifiedValue = yCoord;
        }

        /// <summary>
        /// Returns the pattern index shown at the given position of the name list, or -1.
        /// </summary>
        private int ToPatternIndex(int listIndex)
        {
            int pointCount = pointPattern.XRepetition * pointPattern.YRepetition;
            // listIndex is counted down only at attainable indices, and the post-decrement
            // compares before it decrements. With listIndex 1 and attainable indices 1 and 2, the
            // result is 2. A negative listIndex never reaches zero, so it yields -1.
            for (int index = 0; index < pointCount; index++)
                if (CheckIfPointIsAttainable(index) && listIndex-- == 0)
                    return index;
            return -1;
        }

        private bool CheckIfPointIsAttainable(int index)
        {
            if (index < 0 || index >= pointPattern.XRepetition * pointPattern.YRepetition) return false;

            int x;
            int y;
            switch (nameFormat)
            {
                case PlatePointNameFormat.Excel:
                case PlatePointNameFormat.Coordinates:
                case PlatePointNameFormat.RowFirstNumbered:
                {
                    x = index % pointPattern.XRepetition;
                    y = pointPattern.YRepetition - 1 - index / pointPattern.XRepetition;
                    break;
                }

                case PlatePointNameFormat.ColumnFirstNumbered:
                {
                    x = index / pointPattern.YRepetition;
                    y = pointPattern.YRepetition - 1 - index % pointPattern.YRepetition;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(nameFormat));
            }

            // Uses the same cell geometry as UpdateCoordinatesFromPoint, so a listed point moves
            // to exactly the position that was checked.
            Length xCoord = shapeOffset.X + pointPattern.Position.X + pointPattern.XSpacing * x;
            Length yCoord = shapeOffset.Y + pointPattern.Position.Y + pointPattern.YSpacing * y;
            PlatePos2D plateCoord = new PlatePos2D(xCoord, yCoord);
            // Calculate the absolute position to verify that the point is attainable.
            Pos2D absoluteCoord = worktable.GetAbsolutePosition(plate, plateCoord);

            // The comparisons are strict, so a point lying exactly on a limit of the movement
            // range counts as unreachable and is left out.
            return worktableView.movementRangeXY.Min.X < absoluteCoord.X && worktableView.movementRangeXY.Min.Y < absoluteCoord.Y &&
                   worktableView.movementRangeXY.Max.X > absoluteCoord.X && worktableView.movementRangeXY.Max.Y > absoluteCoord.Y;
        }

        private void Close()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Text editor for one relative offset, validated through IDataErrorInfo. The typed text is
        /// always kept, but position only takes parsed values that are within the range.
        /// </summary>
        public class PositionWrapper : INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
        {
            public event PropertyChangedEventHandler PropertyChanged;

            private Length position;
            private string valueText;
            private Range<Length> range;

            public PositionWrapper(Length position, Range<Length> range)
            {
                this.position = position;
                this.range = range;
                valueText = this.position.ToUnitString();
            }

            public string ValueText
            {
                get { return valueText; }
                set
                {
                    // Compared as text, so retyping the same string neither re-validates nor
                    // notifies.
                    if (Equals(valueText, value)) return;
                    if (!Length.TryParse(value, out Length val))
                        Error = "Invalid format";
                    else if (!range.IsWithinRange(val))
                        Error = $"The value must be within the range {range}";
                    else
                    {
                        position = val;
                        Error = null;
                    }

                    // Invalid text is still stored and shown so the user can correct it, while
                    // position keeps the last accepted value.
                    valueText = value;
                    NotifyPropertyChanged();
                }
            }

            public bool IsValid { get { return string.IsNullOrEmpty(Error); } }
            public string Error { get; private set; }
            /// <summary>
            /// Every column reports the same Error, so bindings flag ValueText whenever the last
            /// input failed.
            /// </summary>
            public string this[string columnName] { get { return Error; } }

            public double ToMicrometer()
            {
                return position.ToMicrometer();
            }

            public void ReadValue()
            {
                // Rewrites the text from the last accepted position and clears the error. Only
                // ValueText is notified, not IsValid.
                valueText = position.ToUnitString();
                Error = null;
                NotifyPropertyChanged(nameof(ValueText));
            }

            private void NotifyPropertyChanged([CallerMemberName] string name = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Combines a local enable flag, the inner command's CanExecute for the current parameter,
        /// and its Idle state. The result is cached, and CanExecuteChanged fires only when it
        /// flips.
        /// </summary>
        private class MoveCmdWrapper : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged;

            private readonly AfmCmd moveCmd;
            private bool canExecute;
            private bool aggregateCanExecute;

            private readonly Func<object> parameterFunc;

            public MoveCmdWrapper(AfmCmd moveCmd, Func<object> parameterFunc)
            {
                this.moveCmd = moveCmd;
                this.moveCmd.CanExecuteChanged += Cmd_CanExecuteChanged;
                this.parameterFunc = parameterFunc;
                SetCanExecute(true);
            }

            public bool CanExecute(object parameter)
            {
                return aggregateCanExecute;
            }

            public void Execute(object parameter)
            {
                // Forwards whatever parameter the caller passes. parameterFunc is used only for
                // the CanExecute check.
                moveCmd.Execute(parameter);
            }

            internal void SetCanExecute(bool canExecute)
            {
                this.canExecute = canExecute;
                UpdateCanExecute();
            }

            private void Cmd_CanExecuteChanged(object sender, EventArgs e)
            {
                UpdateCanExecute();
            }

            private void UpdateCanExecute()
            {
                // Recomputed only on SetCanExecute or when the inner command raises
                // CanExecuteChanged, so a State change without that event goes unseen.
                bool aggregateCanExecute = canExecute && moveCmd.CanExecute(parameterFunc.Invoke()) && moveCmd.State == AfmCmdStates.Idle;
                if (this.aggregateCanExecute != aggregateCanExecute)
                {
                    this.aggregateCanExecute = aggregateCanExecute;
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}

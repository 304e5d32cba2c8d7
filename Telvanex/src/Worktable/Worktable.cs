using System;
using Telvanex.Base.Plates;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared.Units;

namespace Telvanex.Worktable
{
    /// <summary>
    /// The worktable: the left and right plate side by side, and the coordinate systems of the stage,
    /// the probe, the cameras and the substrate.
    /// Stage coordinates have their origin at the centre of the worktable (between the plates,
    /// half way up the taller one). A frame F is the stage frame moved by its offset (the probe or
    /// camera position relative to the stage position); with the stage at s, the worktable point
    /// below F has the coordinates s in F.
    /// </summary>
    public class Worktable : PreviewData
    {
        private IPlate leftPlate;
        private IPlate rightPlate;
        private Vector2D bottomCameraOffset;
        private Vector2D probeOffset;

        public Worktable(Environment environment)
        {
        }

        /// <summary>
        /// Raised with the substrate offset and angle when the substrate frame is set.
        /// </summary>
        public event Action<Vector2D, Angle> SubstrateCoordinatesAreSet;

        public event EventHandler<PlateChangedEventArgs> OnPlateChanged;

        public CoordinateSystem StageCoordinates { get; private set; }
        public CoordinateSystem ProbeCoordinates { get; private set; }
        public CoordinateSystem TopCamCoordinates { get; private set; }
        public CoordinateSystem BottomCamCoordinates { get; private set; }
        public CoordinateSystem TopVideoCoordinates { get; private set; }
        public CoordinateSystem BottomVideoCoordinates { get; private set; }
        public CoordinateSystem ActiveCameraCoordinates { get; private set; }
        public CoordinateSystem ActiveVideoCoordinates { get; private set; }
        public CoordinateSystem SubstrateCoordinates { get; private set; }

        public CameraPositions ActiveCamera { get; set; }

        public Vector2D TopCameraOffset { get; private set; }

        /// <summary>
        /// Offset of the active camera from the stage position.
        /// </summary>
        public Vector2D camToStageOffset => ActiveCamera == CameraPositions.Top ? TopCameraOffset : bottomCameraOffset;

        /// <summary>
        /// Rotation of the substrate in the stage.
        /// </summary>
        public Angle AngleSetInStageControl { get; private set; }

        public Length PlateHolderLevel { get; set; }

        /// <summary>
        /// Travel height above the plate holder level that clears both plates.
        /// </summary>
        public Length MaxTravelHeight => LeftPlate.TravelHeight > RightPlate.TravelHeight ? LeftPlate.TravelHeight : RightPlate.TravelHeight;

        /// <summary>
        /// Source file and height of the highest structure printed so far; it raises the content height.
        /// </summary>
        public Tuple<string, Length> SrcPathAndHeightOfHighestPrintedStructure { get; set; } = Tuple.Create(string.Empty, Length.Zero);

        public PointSequence ActivePointSequence { get; set; }

        public IPlate LeftPlate
        {
            get => leftPlate;
            set
            {
                leftPlate = value;
                NotifyPropertyChanged(nameof(LeftPlate));
                OnPlateChanged?.Invoke(this, new PlateChangedEventArgs(PlateLocation.Left, value));
            }
        }

        public IPlate RightPlate
        {
            get => rightPlate;
            set
            {
                rightPlate = value;
                NotifyPropertyChanged(nameof(RightPlate));
                OnPlateChanged?.Invoke(this, new PlateChangedEventArgs(PlateLocation.Right, value));
            }
        }

        /// <summary>
        /// Leaves both plates unset, so that ConfigureWorktable mounts the configured default plates.
        /// </summary>
        public void Init()
        {
        }

        #region Coordinate systems

        public void SetupCoordinateSystems(CoordinateSystem stageRoot)
        {
            StageCoordinates = stageRoot;
            SetProbeOffset(probeOffset);
            SetTopCameraOffset(TopCameraOffset);
            SetBottomCameraOffset(bottomCameraOffset);
            SetSubstrateOffsetAndAngle(Vector2D.Zero, AngleSetInStageControl, false);
        }

        public void SetProbeOffset(Vector2D offset)
        {
            probeOffset = offset;
            ProbeCoordinates = StageCoordinates.AddTranslatedChild(offset, "probe");
        }

        public void SetTopCameraOffset(Vector2D offset)
        {
            TopCameraOffset = offset;
            TopCamCoordinates = StageCoordinates.AddTranslatedChild(offset, "top camera");
            TopVideoCoordinates = TopCamCoordinates.AddTranslatedChild(Vector2D.Zero, "top video");
            SetActiveCameraCoordinates(ActiveCamera);
        }

        public void SetBottomCameraOffset(Vector2D offset)
        {
            bottomCameraOffset = offset;
            BottomCamCoordinates = StageCoordinates.AddTranslatedChild(offset, "bottom camera");
            BottomVideoCoordinates = BottomCamCoordinates.AddTranslatedChild(Vector2D.Zero, "bottom video");
            SetActiveCameraCoordinates(ActiveCamera);
        }

        public void SetActiveCameraCoordinates(CameraPositions camera)
        {
            ActiveCameraCoordinates = camera == CameraPositions.Top ? TopCamCoordinates : BottomCamCoordinates;
            ActiveVideoCoordinates = camera == CameraPositions.Top ? TopVideoCoordinates : BottomVideoCoordinates;
            NotifyPropertyChanged(nameof(ActiveCameraCoordinates));
            NotifyPropertyChanged(nameof(ActiveVideoCoordinates));
        }

        /// <summary>
        /// The substrate frame has its origin at <paramref name="offset"/> in stage coordinates and is
        /// rotated by <paramref name="angle"/>; <paramref name="notify"/> raises SubstrateCoordinatesAreSet.
        /// </summary>
        public void SetSubstrateOffsetAndAngle(Vector2D offset, Angle angle, bool notify)
        {
            SubstrateCoordinates = StageCoordinates.AddTranslatedChild(offset, "substrate");
            AngleSetInStageControl = angle;
            NotifyPropertyChanged(nameof(SubstrateCoordinates));
            if (notify)
                SubstrateCoordinatesAreSet?.Invoke(offset, angle);
        }

        /// <summary>
        /// Offset of the substrate frame of a fresh (not yet aligned) substrate; "reset origin" returns to it.
        /// </summary>
        public Vector2D DefaultSubstrateOffset { get; private set; }

        /// <summary>
        /// Angle of the substrate frame of a fresh (not yet aligned) substrate.
        /// </summary>
        public Angle DefaultSubstrateAngle { get; private set; }

        /// <summary>
        /// Sets and keeps the substrate frame of a fresh (not yet aligned) substrate.
        /// </summary>
        public void SetDefaultSubstrateOffsetAndAngle(Vector2D offset, Angle angle, bool notify)
        {
            DefaultSubstrateOffset = offset;
            DefaultSubstrateAngle = angle;
            SetSubstrateOffsetAndAngle(offset, angle, notify);
        }

        public Vector2D GetSubstrateOriginInStage() => SubstrateCoordinates.Origin.To(StageCoordinates).ToVector2D();

        /// <summary>
        /// The probe offset corrected by the measured deviation of a print from its target.
        /// </summary>
        public Vector2D CalculateProbeOffset(Vector2D deviation) => probeOffset + deviation;

        /// <summary>
        /// The probe offset from the probe's position in the bottom camera image, relative to the image centre.
        /// </summary>
        public Vector2D CalculateStageToProbeOffset(Vector2D offsetInBottomCamera) => bottomCameraOffset + offsetInBottomCamera;

        #endregion

        #region Positions

        /// <summary>
        /// The worktable point now below the origin of <paramref name="cs"/> (probe, camera...), in <paramref name="cs"/>.
        /// </summary>
        public Pos3D GetCurrentPositionBelow(CoordinateSystem cs, IStageController sc)
        {
            var p = sc.GetCurrentStagePos();
            return new Pos3D(p.X, p.Y, p.Z, cs);
        }

        /// <summary>
        /// The worktable point at <paramref name="offset"/> from the point now below the origin of the offset's frame.
        /// </summary>
        public Pos2D GetOffsetPosition(Pos2D offset, IStageController sc) =>
            GetCurrentPositionBelow(offset.CoordinateSystem, sc).ToXY() + offset.ToVector2D();

        /// <summary>
        /// Null when <paramref name="pos"/> lies on no plate; else the plate and the position on it.
        /// </summary>
        public IPlate GetPlateFromPos(Pos2D pos, out PlatePos2D platePos)
        {
            var p = pos.To(StageCoordinates);
            foreach (var plate in new[] { LeftPlate, RightPlate })
            {
                if (plate == null)
                    continue;
                var corner = GetLowerLeftCorner(plate);
                var x = p.X - corner.X;
                var y = p.Y - corner.Y;
                if (x >= Length.Zero && y >= Length.Zero && x <= plate.Size.X && y <= plate.Size.Y)
                {
                    platePos = new PlatePos2D(x, y);
                    return plate;
                }
            }
            platePos = default;
            return null;
        }

        public Pos2D GetAbsolutePosition(IPlate plate, PlatePos2D platePos)
        {
            var corner = GetLowerLeftCorner(plate);
            return new Pos2D(corner.X + platePos.X, corner.Y + platePos.Y, StageCoordinates);
        }

        public void SnapIntoSampleArea(IPlate plate, ref PlatePos2D platePos)
        {
            plate.SnapInSampleArea(platePos, out var corrected);
            platePos = corrected;
        }

        public bool IsStagePosInSampleArea(Pos2D pos)
        {
            var plate = GetPlateFromPos(pos, out var platePos);
            return plate != null && plate.IsPointInSampleArea(platePos);
        }

        public bool IsTipInSampleArea(Bot bot) => IsStagePosInSampleArea(GetCurrentPositionBelow(ProbeCoordinates, bot).ToXY());

        public bool IsTipInSameAreaAs(IStageController sc, Pos2D pos) => ArePointsInSameArea(GetCurrentPositionBelow(ProbeCoordinates, sc).ToXY(), pos);

        public bool ArePointsInSameArea(Pos2D a, Pos2D b)
        {
            var plateA = GetPlateFromPos(a, out var posA);
            var plateB = GetPlateFromPos(b, out var posB);
            return plateA != null && plateA == plateB && plateA.ArePointsInSameArea(posA, posB);
        }

        /// <summary>
        /// The plates stand side by side, left then right, each centred in Y.
        /// </summary>
        private Pos2D GetLowerLeftCorner(IPlate plate)
        {
            var width = LeftPlate.Size.X + RightPlate.Size.X;
            var x = -width / 2 + (plate == LeftPlate ? Length.Zero : LeftPlate.Size.X);
            return new Pos2D(x, -plate.Size.Y / 2, StageCoordinates);
        }

        #endregion
    }
}

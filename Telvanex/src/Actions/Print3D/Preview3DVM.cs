/*
 * Preview3DVM is the view model for a 3D preview of a print; it turns move instructions into
 * sphere meshes that WPF views bind to. The constructor starts a background build (UpdateModel)
 * that picks a sphere detail level and a skip step from the instruction count and sorts
 * instructions into meshes by how each voxel was detected. While a print runs, UpdateLatestVoxel
 * is called once per voxel: it waits for that build, appends spheres to mutable in-progress
 * meshes, and publishes frozen clones at most every 250 ms or at the end. Meshes are frozen before
 * they reach the UI thread, and bound properties are set through the dispatcher. The remaining
 * Update methods copy progress statistics into notifying properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Controls.Dialogs;
using Telvanex.Shared.Units;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// Most setters raise PropertyChanged only when the value differs; for the mesh properties
    /// Equals compares instances, so any newly created mesh always notifies.
    /// </summary>
    public class Preview3DVM : INotifyPropertyChanged, IModalContentManager
    {
        /// <summary>
        /// Raised with false when the modal dialog is cancelled.
        /// </summary>
        public event Action<bool> CloseRequested;
        /// <summary>
        /// Published, frozen meshes: regular holds Normal voxels, redundant holds PointAlreadyThere
        /// voxels, collision holds Collision and EarlyCollision voxels.
        /// </summary>
        private MeshGeometry3D structureGeometryRegularPrintedVoxels;
        private MeshGeometry3D structureGeometryRedundantPrintedVoxels;
        private MeshGeometry3D structureGeometryCollisionVoxels;
        /// <summary>
        /// Spheres for instructions whose stored detection matches none of the cases handled in
        /// UpdateModel.
        /// </summary>
        private MeshGeometry3D structureGeometry;
        private MeshGeometry3D floorGeometry;
        private MeshGeometry3D approachPointGeometry;
        private MeshGeometry3D approachPointGeometryProcessed;
        /// <summary>
        /// Holds one cursor sphere of radius 1.0 marking the next instruction, or an empty mesh
        /// after the last one.
        /// </summary>
        private MeshGeometry3D structureGeometryPlayMode;
        /// <summary>
        /// Mutable meshes that UpdateLatestVoxel appends to between publishes. They are created
        /// when latestProcessedVoxel is 0 and set to null after the last drawn voxel; UpdateModel
        /// also fills and freezes them, and the first UpdateLatestVoxel call replaces those frozen
        /// ones.
        /// </summary>
        private MeshGeometry3D regularGeometryInProgress;
        private MeshGeometry3D redundantGeometryInProgress;
        private MeshGeometry3D collisionGeometryInProgress;
        /// <summary>
        /// Reference point for X and Y: every sphere is placed at (first.X - X, first.Y - Y, Z), so
        /// the first instruction lands at x = y = 0; with first.X = 10 and X = 7 the sphere sits at
        /// x = 3.
        /// </summary>
        private MoveInstruction firstMoveInstruction;
        /// <summary>
        /// UpdateLatestVoxel waits on this, so it never runs while UpdateModel still writes the
        /// in-progress meshes, sphereComplexity or SkipVoxels.
        /// </summary>
        private Task modelBuildTask;
        /// <summary>
        /// Instructions skipped between drawn spheres; 0 draws every instruction. Only UpdateModel
        /// changes it.
        /// </summary>
        private int skipVoxels;
        private List<MoveInstruction> moveInstructions;
        private Telvanex.Shared.Units.Vector3D lastPrintedLocation;
        private double lastPrintedLocationX;
        private double lastPrintedLocationY;
        private double lastPrintedLocationZ;
        private int lastNVoxels;
        private double lastNVoxelTime;
        private double averageVoxelTime;
        private double averageVoxelTimeLast10Voxels;
        private double averagePrintSpeedLast10Voxels;
        private string currentState;
        private double percentsCompleted;
        /// <summary>
        /// Index of the instruction handled by the next UpdateLatestVoxel call; it returns to 0
        /// after the last instruction.
        /// </summary>
        private int latestProcessedVoxel;
        /// <summary>
        /// Minimum time between two mesh publishes in UpdateLatestVoxel.
        /// </summary>
        private const long UpdateIntervalMs = 250L;

        /// <summary>
        /// Detail level for voxel spheres, chosen by UpdateModel from the instruction count; cursor
        /// spheres always use Normal.
        /// </summary>
        private SphereComplexity sphereComplexity = SphereComplexity.Normal;
        private string voxelCount = "";
        /// <summary>
        /// Measures time since the last publish; restarted at the first voxel of a print and after
        /// each publish.
        /// </summary>
        private readonly Stopwatch uiUpdateStopwatch = Stopwatch.StartNew();

        public int SkipVoxels
        {
            get => skipVoxels;
            private set => skipVoxels = value;
        }

        public MoveInstruction FirstMoveInstruction
        {
            get => firstMoveInstruction;
            private set => firstMoveInstruction = value;
        }

        public List<MoveInstruction> MoveInstructions
        {
            get => moveInstructions;
            private set => moveInstructions = value;
        }

        public MeshGeometry3D StructureGeometry
        {
            get => structureGeometry;
            set
            {
                if (Equals(structureGeometry, value))
                {
                    return;
                }
                structureGeometry = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D StructureGeometryPlayMode
        {
            get => structureGeometryPlayMode;
            set
            {
                if (Equals(structureGeometryPlayMode, value))
                {
                    return;
                }
                structureGeometryPlayMode = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D StructureGeometryRegularPrintedVoxels
        {
            get => structureGeometryRegularPrintedVoxels;
            set
            {
                if (Equals(structureGeometryRegularPrintedVoxels, value))
                {
                    return;
                }
                structureGeometryRegularPrintedVoxels = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D StructureGeometryRedundantPrintedVoxels
        {
            get => structureGeometryRedundantPrintedVoxels;
            set
            {
                if (Equals(structureGeometryRedundantPrintedVoxels, value))
                {
                    return;
                }
                structureGeometryRedundantPrintedVoxels = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D StructureGeometryCollisionVoxels
        {
            get => structureGeometryCollisionVoxels;
            set
            {
                if (Equals(structureGeometryCollisionVoxels, value))
                {
                    return;
                }
                structureGeometryCollisionVoxels = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D FloorGeometry
        {
            get => floorGeometry;
            set
            {
                if (Equals(floorGeometry, value))
                {
                    return;
                }
                floorGeometry = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D ApproachPointGeometry
        {
            get => approachPointGeometry;
            set
            {
                if (Equals(approachPointGeometry, value))
                {
                    return;
                }
                approachPointGeometry = value;
                NotifyPropertyChanged();
            }
        }

        public MeshGeometry3D ApproachPointGeometryProcessed
        {
            get => approachPointGeometryProcessed;
            set
            {
                if (Equals(approachPointGeometryProcessed, value))
                {
                    return;
                }
                approachPointGeometryProcessed = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The setter also refreshes X, Y and Z in micrometres, each raising its own notification;
        /// there is no equality check, so every assignment notifies.
        /// </summary>
        public Telvanex.Shared.Units.Vector3D LastPrintedLocation
        {
            get => lastPrintedLocation;
            set
            {
                lastPrintedLocation = value;
                LastPrintedLocationX = lastPrintedLocation.X.ToMicrometer();
                LastPrintedLocationY = lastPrintedLocation.Y.ToMicrometer();
                LastPrintedLocationZ = lastPrintedLocation.Z.ToMicrometer();
                NotifyPropertyChanged();
            }
        }

        public double LastPrintedLocationX
        {
            get => lastPrintedLocationX;
            set
            {
                lastPrintedLocationX = value;
                NotifyPropertyChanged();
            }
        }

        public double LastPrintedLocationY
        {
            get => lastPrintedLocationY;
            set
            {
                lastPrintedLocationY = value;
                NotifyPropertyChanged();
            }
        }

        public double LastPrintedLocationZ
        {
            get => lastPrintedLocationZ;
            set
            {
                lastPrintedLocationZ = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Text in the form "processed/count", set by UpdateRealTimeProgress.
        /// </summary>
        public string VoxelCount
        {
            get => voxelCount;
            set
            {
                voxelCount = value;
                NotifyPropertyChanged();
            }
        }

        public int LastNVoxels
        {
            get => lastNVoxels;
            set
            {
                if (Equals(lastNVoxels, value))
                {
                    return;
                }
                lastNVoxels = value;
                NotifyPropertyChanged();
            }
        }

        public double LastNVoxelTime
        {
            get => lastNVoxelTime;
            set
            {
                if (Equals(lastNVoxelTime, value))
                {
                    return;
                }
                lastNVoxelTime = value;
                NotifyPropertyChanged();
            }
        }

        public double AverageVoxelTime
        {
            get => averageVoxelTime;
            set
            {
                if (Equals(averageVoxelTime, value))
                {
                    return;
                }
                averageVoxelTime = value;
                NotifyPropertyChanged();
            }
        }

        public double AverageVoxelTimeLast10Voxels
        {
            get => averageVoxelTimeLast10Voxels;
            set
            {
                if (Equals(averageVoxelTimeLast10Voxels, value))
                {
                    return;
                }
                averageVoxelTimeLast10Voxels = value;
                NotifyPropertyChanged();
            }
        }

        public double AveragePrintSpeedLast10Voxels
        {
            get => averagePrintSpeedLast10Voxels;
            set
            {
                if (Equals(averagePrintSpeedLast10Voxels, value))
                {
                    return;
                }
                averagePrintSpeedLast10Voxels = value;
                NotifyPropertyChanged();
            }
        }

        public string CurrentState
        {
            get => currentState;
            set
            {
                if (Equals(currentState, value))
                {
                    return;
                }

                currentState = value;
                NotifyPropertyChanged();
            }
        }

        public double PercentsCompleted
        {
            get => percentsCompleted;
            set
            {
                if (Equals(percentsCompleted, value))
                {
                    return;
                }
                percentsCompleted = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Computed on read from percentsCompleted, e.g. 37.5 completed gives 62.5 remaining.
        /// </summary>
        public double PercentsRemaining => 100.0 - percentsCompleted;

        private TimeSpan estimatedRemainingTime = TimeSpan.FromSeconds(0);

        public TimeSpan EstimatedRemainingTime
        {
            get => estimatedRemainingTime;
            set
            {
                if (Equals(estimatedRemainingTime, value))
                {
                    return;
                }
                estimatedRemainingTime = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Needs a non-null printData whose GetMoveInstructions returns at least one instruction,
        /// since First throws on an empty list.
        /// </summary>
        public Preview3DVM(PrintStructure printData)
        {
            // Local UI state reset
            {
                CurrentState = null;
                AverageVoxelTime = 0.0;
                AverageVoxelTimeLast10Voxels = 0.0;
                AveragePrintSpeedLast10Voxels = 0.0;
                VoxelCount = "0";
                LastNVoxelTime = 0.0;
                LastNVoxels = 0;

                // This list is shared with the background build and later with setVoxelDetect,
                // which replaces entries in place.
                MoveInstructions = printData.GetMoveInstructions();
                FirstMoveInstruction = MoveInstructions.First();

                // ---- Make initial model construction asynchronous ----
                // A failed build resets the wait cursor that UpdateModel set. UpdateLatestVoxel
                // waits on this continuation, which does not rethrow the failure.
                modelBuildTask = Task.Run(() => UpdateModel(printData)).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        Application.Current.Dispatcher.Invoke(() => Mouse.OverrideCursor = Cursors.Arrow);
                    }
                });

                // Build the preview cursor cheaply (no full model build)
                var meshCursor = new MeshGeometry3D();
                // The first instruction maps to x = y = 0, so the cursor starts there at that
                // instruction's Z. Its radius 1.0 is twice the 0.5 used for voxel spheres, which
                // sets it apart.
                AddSphere(
                    new Point3D(0, 0, FirstMoveInstruction.Z),
                    meshCursor, 1.0, SphereComplexity.Normal);
                // Freezing makes the mesh read-only so it can be handed to the dispatcher thread.
                meshCursor.Freeze();
                Application.Current.Dispatcher.Invoke(() => StructureGeometryPlayMode = meshCursor);
            }

            // Starts at a fixed 39 seconds until UpdateRealTimeProgress recomputes it.
            EstimatedRemainingTime = TimeSpan.FromSeconds(39);
        }

        // it's called after after each voxel
        public void UpdateLatestVoxel(Voxel voxel)
        {
            //we got voxel from logger, lets saved the type.
            //if it was the first latest voxel, restart stopwatch (which starts counting before the print)
            modelBuildTask?.Wait();
            // Index 0 marks the start of a print, either the first call or the call after a wrap,
            // so printed spheres begin from empty meshes.
            if (latestProcessedVoxel == 0)
            {
                regularGeometryInProgress = new MeshGeometry3D();
                redundantGeometryInProgress = new MeshGeometry3D();
                collisionGeometryInProgress = new MeshGeometry3D();
                uiUpdateStopwatch.Restart();
            }

            //update print only every % iteration - some printers print so much that program freezes 
            if (latestProcessedVoxel % (skipVoxels + 1) == 0)
            {
                //if we are at the end 
                var isLastVoxel = latestProcessedVoxel + skipVoxels + 1 >= MoveInstructions.Count;

                /*
                 Normal - BLUE
                 Collision - RED
                 PointAlreadyThere - YELLOW
                 */
                switch (voxel.Detection)
                {
                    case VoxelDetection.Normal:
                        //Blue is given in constructor
                        setVoxelDetect(latestProcessedVoxel, VoxelDetection.Normal);
                        AddSphere(
                            new Point3D(firstMoveInstruction.X - MoveInstructions[latestProcessedVoxel].X,
                                firstMoveInstruction.Y - MoveInstructions[latestProcessedVoxel].Y,
                                MoveInstructions[latestProcessedVoxel].Z),
                            regularGeometryInProgress,
                            0.5, sphereComplexity);
                        break;
                    case VoxelDetection.PointAlreadyThere:
                        //it is yellow (optional)
                        setVoxelDetect(latestProcessedVoxel, VoxelDetection.PointAlreadyThere);
                        AddSphere(
                            new Point3D(firstMoveInstruction.X - MoveInstructions[latestProcessedVoxel].X,
                                firstMoveInstruction.Y - MoveInstructions[latestProcessedVoxel].Y,
                                MoveInstructions[latestProcessedVoxel].Z),
                            redundantGeometryInProgress,
                            0.5, sphereComplexity);
                        break;
                    default:
                        //it is Collision or one of the Early Collisions:
                        setVoxelDetect(latestProcessedVoxel, VoxelDetection.Collision);
                        AddSphere(
                            new Point3D(firstMoveInstruction.X - MoveInstructions[latestProcessedVoxel].X,
                                firstMoveInstruction.Y - MoveInstructions[latestProcessedVoxel].Y,
                                MoveInstructions[latestProcessedVoxel].Z),
                            collisionGeometryInProgress,
                            0.5, sphereComplexity);

                        break;
                }

                // 3D model (also tie it to the same interval)
                if (isLastVoxel || uiUpdateStopwatch.ElapsedMilliseconds >= UpdateIntervalMs)
                {
                    // Snapshot to render outside of the final structure build
                    var regularSnapshot = regularGeometryInProgress.Clone();     // Freezable -> returns a new instance
                    var redundantSnapshot = redundantGeometryInProgress.Clone();
                    var collisionSnapshot = collisionGeometryInProgress.Clone();

                    // The frozen clones go to the UI thread while the originals stay mutable for
                    // the next appends.
                    regularSnapshot.Freeze();
                    redundantSnapshot.Freeze();
                    collisionSnapshot.Freeze();

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        StructureGeometryRegularPrintedVoxels = regularSnapshot;
                        StructureGeometryRedundantPrintedVoxels = redundantSnapshot;
                        StructureGeometryCollisionVoxels = collisionSnapshot;
                    });

                    uiUpdateStopwatch.Restart();
                }

                //print 3D cursor preview: add point (cursor)
                if (!isLastVoxel)
                {
                    MeshGeometry3D meshCursor = new MeshGeometry3D();
                    AddSphere(
                        new Point3D(FirstMoveInstruction.X - MoveInstructions[latestProcessedVoxel + skipVoxels + 1].X,
                            FirstMoveInstruction.Y - MoveInstructions[latestProcessedVoxel + skipVoxels + 1].Y,
                            MoveInstructions[latestProcessedVoxel + skipVoxels + 1].Z),
                        meshCursor,
                        1.0, SphereComplexity.Normal);
                    meshCursor.Freeze();

                    Application.Current.Dispatcher.Invoke(() => StructureGeometryPlayMode = meshCursor);
                }
                else
                {
                    // At the end the cursor is cleared and the in-progress meshes are released.
                    // The counter returns to 0 once the last instruction has arrived, so a
                    // following print starts fresh.
                    MeshGeometry3D meshEmpty = new MeshGeometry3D();
                    meshEmpty.Freeze();
                    Application.Current.Dispatcher.Invoke(() => StructureGeometryPlayMode = meshEmpty);
                    regularGeometryInProgress = null;
                    redundantGeometryInProgress = null;
                    collisionGeometryInProgress = null;
                    // With skipVoxels > 0 the last drawn index can come before the final
                    // instruction; e.g. with 11 instructions and skip 2, index 9 is drawn, then
                    // index 10 only advances the counter to 11, which wraps to 0. No drawing index
                    // lies between, so the null meshes are never touched before the wrap recreates
                    // them.
                    if (latestProcessedVoxel + 1 >= MoveInstructions.Count)
                    {
                        latestProcessedVoxel = 0;
                        return; //break through, don't continue - goodbye
                    }
                }
            }

            //increment voxel counter, put is here for skip voxels option, to not cover it
            latestProcessedVoxel++;
            // Wraps so the next print's first call sees 0 and resets meshes and stopwatch.
            if (latestProcessedVoxel >= MoveInstructions.Count)
            {
                latestProcessedVoxel = 0;
            }
        }

        /// <summary>
        /// Moves only the cursor sphere to instruction voxelNum, using the same skip filter; it
        /// does not touch latestProcessedVoxel or the printed meshes, and voxelNum must be a valid
        /// index.
        /// </summary>
        public void UpdateLatestVoxelWhenPlaying(int voxelNum)
        {
            //update print only every % iteration - some printers print so much that program freezes, this is how I fix it
            if (voxelNum % (SkipVoxels + 1) == 0)
            {
                MeshGeometry3D mesh = new MeshGeometry3D();
                AddSphere(
                    new Point3D(FirstMoveInstruction.X - MoveInstructions[voxelNum].X,
                        FirstMoveInstruction.Y - MoveInstructions[voxelNum].Y,
                        MoveInstructions[voxelNum].Z),
                    mesh,
                    1.0, SphereComplexity.Normal);
                mesh.Freeze();

                Application.Current.Dispatcher.Invoke(() => StructureGeometryPlayMode = mesh);
            }
        }

        // it's called AFTER each constructed and added voxels, because it contains info from the last added voxel
        public void UpdateRealTimeProgress(PrintProgress progress)
        {
            // Each assignment goes through a notifying property, so the bound display updates
            // field by field.
            LastNVoxels = progress.LatestProgress;
            LastPrintedLocation = progress.CurrentMoveInstruction.ToVector3D();
            VoxelCount = $"{progress.Processed}/{progress.Count}";
            // E.g. 250 processed of 1000 gives 25.0; with Count 0 the double division yields NaN
            // or infinity instead of throwing.
            PercentsCompleted = (((double)progress.Processed) / ((double)progress.Count)) * 100;
            // Remaining voxels times the mean time set by UpdateMeanVoxelTime, taken as
            // milliseconds: 750 × 40 ms = 30 s; before that mean is set it is 0, giving zero time.
            EstimatedRemainingTime =
                TimeSpan.FromMilliseconds((progress.Count - progress.Processed) * AverageVoxelTime);
            // Uses the values just set above, so this line must stay after them.
            CurrentState = $"({VoxelCount}): {LastPrintedLocation}";
        }

        // it's called  AFTER all voxels are added, because it contains info about entire time
        public void UpdateMeanVoxelTime(double averageVoxelTime)
        {
            AverageVoxelTime = averageVoxelTime;
        }

        /// <summary>
        /// Plain forwarder into a notifying property, like the two methods below.
        /// </summary>
        public void UpdateMeanVoxelTimeLast10Voxels(double averageVoxelTime10Voxels)
        {
            AverageVoxelTimeLast10Voxels = averageVoxelTime10Voxels;
        }

        public void UpdateAveragePrintSpeedLast10Voxels(double averagePrintSpeedLast10Vox)
        {
            AveragePrintSpeedLast10Voxels = averagePrintSpeedLast10Vox;
        }

        public void UpdateLastNVoxelTime(double lastNVoxelTime)
        {
            LastNVoxelTime = lastNVoxelTime;
        }

        /// <summary>
        /// Runs on a thread pool thread: it shows the wait cursor, picks detail and skip step from
        /// the instruction count, builds the approach sphere and the sorted voxel meshes, then
        /// publishes all of them and restores the arrow cursor in one dispatcher call.
        /// </summary>
        private void UpdateModel(PrintStructure printData)
        {
            if (printData == null)
            {
                return;
            }

            // Reset first, so only the largest branch below sets a skip step.
            SkipVoxels = 0;

            Application.Current.Dispatcher.Invoke(() => Mouse.OverrideCursor = Cursors.Wait);

            // E.g. 20000 instructions use Normal, 40000 Simpler and 100000 VerySimple.
            if (MoveInstructions.Count < 30000)
            {
                sphereComplexity = SphereComplexity.Normal;
            }
            else if (MoveInstructions.Count > 30000 && MoveInstructions.Count < 51000)
            {
                sphereComplexity = SphereComplexity.Simpler;
            }
            else if (MoveInstructions.Count > 51000 && MoveInstructions.Count < 180000)
            {
                sphereComplexity = SphereComplexity.VerySimple;
            }
            else if (MoveInstructions.Count > 180000)
            {
                sphereComplexity = SphereComplexity.VerySimple;
                // Integer division: 400000 instructions give 400000 / 180000 = 2, so every third
                // instruction is drawn, about 133334 spheres.
                SkipVoxels = MoveInstructions.Count / 180000;
            }

            var approachPoint = new MeshGeometry3D();
            // The approach point lies under the first instruction, which the structure below puts
            // at X = Y = 0.
            AddSphere(new Point3D(0, 0, 0), approachPoint, 0.5,
                sphereComplexity);
            approachPoint.Freeze();

            var structure = new MeshGeometry3D();

            for (var i = 0; i < MoveInstructions.Count; i++)
            {
                // Fresh meshes per build; they are filled here and frozen below.
                if (i == 0)
                {
                    regularGeometryInProgress = new MeshGeometry3D();
                    redundantGeometryInProgress = new MeshGeometry3D();
                    collisionGeometryInProgress = new MeshGeometry3D();
                }

                if (i % (SkipVoxels + 1) == 0)
                {
                    // Sorts by the detection stored in each instruction: Normal to regular,
                    // PointAlreadyThere to redundant, Collision and EarlyCollision to collision,
                    // and anything else to structure.
                    switch (MoveInstructions[i].HowWasTheVoxelDetected)
                    {
                        case VoxelDetection.Normal:
                            AddSphere(
                                new Point3D(firstMoveInstruction.X - MoveInstructions[i].X,
                                    firstMoveInstruction.Y - MoveInstructions[i].Y,
                                    MoveInstructions[i].Z),
                                regularGeometryInProgress,
                                0.5, sphereComplexity);
                            break;
                        case VoxelDetection.PointAlreadyThere:
                            AddSphere(
                                new Point3D(firstMoveInstruction.X - MoveInstructions[i].X,
                                    firstMoveInstruction.Y - MoveInstructions[i].Y,
                                    MoveInstructions[i].Z),
                                redundantGeometryInProgress,
                                0.5, sphereComplexity);
                            break;
                        case VoxelDetection.Collision:
                        case VoxelDetection.EarlyCollision:
                            AddSphere(
                                new Point3D(firstMoveInstruction.X - MoveInstructions[i].X,
                                    firstMoveInstruction.Y - MoveInstructions[i].Y,
                                    MoveInstructions[i].Z),
                                collisionGeometryInProgress,
                                0.5, sphereComplexity);
                            break;
                        default:
                            AddSphere(
                                new Point3D(firstMoveInstruction.X - MoveInstructions[i].X,
                                    firstMoveInstruction.Y - MoveInstructions[i].Y,
                                    MoveInstructions[i].Z),
                                structure,
                                0.5, sphereComplexity);
                            break;
                    }
                }
            }

            // All meshes are frozen so the UI thread can use meshes built on this thread.
            structure.Freeze();
            regularGeometryInProgress.Freeze();
            redundantGeometryInProgress.Freeze();
            collisionGeometryInProgress.Freeze();

            // The cursor is restored in the same call, so it returns to the arrow only once the
            // meshes are in place.
            Application.Current.Dispatcher.Invoke(() =>
            {
                ApproachPointGeometry = approachPoint;
                StructureGeometry = structure;
                StructureGeometryRegularPrintedVoxels = regularGeometryInProgress;
                StructureGeometryRedundantPrintedVoxels = redundantGeometryInProgress;
                StructureGeometryCollisionVoxels = collisionGeometryInProgress;
                Mouse.OverrideCursor = Cursors.Arrow;
            });
        }

        /// <summary>
        /// Builds a new MoveInstruction from the old entry, detection d and the old entry's
        /// ZHeightFromLast10Voxels and IsProcessed, and stores it at the same index; the parameter
        /// shadows the field of the same name.
        /// </summary>
        private void setVoxelDetect(int latestProcessedVoxel, VoxelDetection d)
        {
            MoveInstructions[latestProcessedVoxel] = new MoveInstruction(MoveInstructions[latestProcessedVoxel], d,
                MoveInstructions[latestProcessedVoxel].ZHeightFromLast10Voxels,
                MoveInstructions[latestProcessedVoxel].IsProcessed);
        }

        /// <summary>
        /// Builds a horizontal quad at the height of the approach point's centre, centred on the XY
        /// centre of the structure's bounds. Each half-extent is 1.2 times the distance between the
        /// two centres on that axis: centres (5, 3) and (0, 0) give half-extents 6 and 3.6, so x
        /// spans -1 to 11 and y -0.6 to 6.6; equal centres give a quad of zero area.
        /// </summary>
        private MeshGeometry3D GetFloor(MeshGeometry3D structure, MeshGeometry3D approachPoint)
        {
            var floorMesh = new MeshGeometry3D();

            Point aabbCenter = new Point(structure.Bounds.Location.X + (structure.Bounds.SizeX / 2),
                structure.Bounds.Location.Y + (structure.Bounds.SizeY / 2));
            Point approachCenter = new Point(approachPoint.Bounds.Location.X + (approachPoint.Bounds.SizeX / 2),
                approachPoint.Bounds.Location.Y + (approachPoint.Bounds.SizeY / 2));

            double aabbHalf = Math.Abs(aabbCenter.X - approachCenter.X) * 1.2;
            double approachHalf = Math.Abs(aabbCenter.Y - approachCenter.Y) * 1.2;
            double loweringHeihgt = approachPoint.Bounds.Location.Z + (approachPoint.Bounds.SizeZ / 2);

            double x1 = aabbCenter.X + aabbHalf;
            double x2 = aabbCenter.X - aabbHalf;
            double y1 = aabbCenter.Y - approachHalf;
            double y2 = aabbCenter.Y + approachHalf;

            floorMesh.Positions.Add(new Point3D(x1, y1, loweringHeihgt));
            floorMesh.Positions.Add(new Point3D(x1, y2, loweringHeihgt));
            floorMesh.Positions.Add(new Point3D(x2, y1, loweringHeihgt));
            floorMesh.Positions.Add(new Point3D(x2, y2, loweringHeihgt));

            // All four corners share an upward normal, so the floor is lit as a flat surface.
            Vector3D normal = new Vector3D(0.0, 0.0, 1.0);

            for (int i = 0; i < 4; i++)
            {
                floorMesh.Normals.Add(normal);
            }

            floorMesh.TextureCoordinates.Add(new Point(0, 0));
            floorMesh.TextureCoordinates.Add(new Point(0, 1));
            floorMesh.TextureCoordinates.Add(new Point(1, 0));
            floorMesh.TextureCoordinates.Add(new Point(1, 1));

            // Two triangles, (0,1,2) and (2,1,3), split the quad along the diagonal between
            // corners 1 and 2.
            floorMesh.TriangleIndices.Add(0);
            floorMesh.TriangleIndices.Add(1);
            floorMesh.TriangleIndices.Add(2);

            floorMesh.TriangleIndices.Add(2);
            floorMesh.TriangleIndices.Add(1);
            floorMesh.TriangleIndices.Add(3);

            return floorMesh;
        }


        /// <summary>
        /// Declaration order gives the values 0, 1, 2 that index the latitudes and longitudes
        /// tables below.
        /// </summary>
        internal enum SphereComplexity
        {
            VerySimple,
            Simpler,
            Normal
        }

        /// <summary>
        /// Rings by segments per level: VerySimple 4 by 4, Simpler 9 by 6, Normal 12 by 8.
        /// </summary>
        private static readonly int[] latitudes = { 4, 9, 12 };
        private static readonly int[] longitudes = { 4, 6, 8 };

        /// <summary>
        /// Appends a UV sphere to mesh, offsetting indices by the mesh's existing vertex count, so
        /// many spheres can share one mesh. It adds (latitudes + 1) × longitudes vertices, e.g. 13
        /// × 8 = 104 for Normal, each with a normal and a texture coordinate.
        /// </summary>
        internal void AddSphere(Point3D center, MeshGeometry3D mesh, double radius = 0.5,
            SphereComplexity sphereComplexity = SphereComplexity.Normal)
            /* sometimes, when having many points, and it is getting very slow we need to lower instruction points.
             Supported complexities (as int): 0 VerySimple, 1 Simpler, 2 Normal
            */

        {
            var CurrentVertexNumber = mesh.Positions.Count;

            // For an enum, GetHashCode returns its underlying int value, which selects the table
            // entry.
            double stepLongitudeRadians = 2 * Math.PI / longitudes[sphereComplexity.GetHashCode()];
            double stepLatitudeRadians = Math.PI / latitudes[sphereComplexity.GetHashCode()];

            // Rings run from 0 to latitudes inclusive; the first and last rings have sin = 0, so
            // their vertices all coincide at the poles.
            for (int latitudeNumber = 0;
                 latitudeNumber <= latitudes[sphereComplexity.GetHashCode()];
                 latitudeNumber++)
            {
                double latitudeAngle = latitudeNumber * stepLatitudeRadians;

                for (int longitudeNumber = 0;
                     longitudeNumber < longitudes[sphereComplexity.GetHashCode()];
                     longitudeNumber++)
                {
                    double longitudeAngle = longitudeNumber * stepLongitudeRadians;

                    // A unit direction in spherical coordinates with z up; it doubles as the
                    // vertex normal and, scaled by radius, as the offset from the centre.
                    Vector3D point3DDirection =
                        new Vector3D(Math.Cos(longitudeAngle) * Math.Sin(latitudeAngle),
                            Math.Sin(longitudeAngle) * Math.Sin(latitudeAngle),
                            Math.Cos(latitudeAngle));
                    mesh.Positions.Add(center + radius * point3DDirection);
                    mesh.Normals.Add(point3DDirection);
                    mesh.TextureCoordinates.Add(new Point(
                        (double) latitudeNumber / (double) latitudes[sphereComplexity.GetHashCode()],
                        (double) longitudeNumber / (double) longitudes[sphereComplexity.GetHashCode()]));
                }
            }

            // Top cap: triangles joining the pole ring 0 to ring 1; the modulo wraps the last
            // segment back to segment 0.
            int index0 = CurrentVertexNumber;
            int index1 = CurrentVertexNumber + longitudes[sphereComplexity.GetHashCode()];
            for (int longitudeNumber = 0;
                 longitudeNumber < longitudes[sphereComplexity.GetHashCode()];
                 longitudeNumber++)
            {
                mesh.TriangleIndices.Add(index0 + longitudeNumber);
                mesh.TriangleIndices.Add(index1 + longitudeNumber);
                mesh.TriangleIndices.Add(index1 + ((longitudeNumber + 1) %
                                                   longitudes[sphereComplexity.GetHashCode()]));
            }

            // Middle bands join ring k to ring k + 1 for k from 1 to latitudes - 2, two triangles
            // per segment; for Normal that covers rings 1 to 11.
            for (int latitudeNumber = 1;
                 latitudeNumber < latitudes[sphereComplexity.GetHashCode()] - 1;
                 latitudeNumber++)
            {
                index0 = CurrentVertexNumber +
                         (latitudeNumber * longitudes[sphereComplexity.GetHashCode()]);
                index1 = CurrentVertexNumber +
                         ((latitudeNumber + 1) * longitudes[sphereComplexity.GetHashCode()]);

                for (int longitudeNumber = 0;
                     longitudeNumber < longitudes[sphereComplexity.GetHashCode()];
                     longitudeNumber++)
                {
                    mesh.TriangleIndices.Add(index0 + longitudeNumber);
                    mesh.TriangleIndices.Add(index1 + longitudeNumber);
                    mesh.TriangleIndices.Add(index0 + ((longitudeNumber + 1) %
                                                       longitudes[sphereComplexity.GetHashCode()]));

                    mesh.TriangleIndices.Add(index0 + ((longitudeNumber + 1) %
                                                       longitudes[sphereComplexity.GetHashCode()]));
                    mesh.TriangleIndices.Add(index1 + longitudeNumber);
                    mesh.TriangleIndices.Add(index1 + ((longitudeNumber + 1) %
                                                       longitudes[sphereComplexity.GetHashCode()]));
                }
            }

            // Bottom cap joins ring latitudes - 1 to the pole ring; for Normal the total is 8 + 10
            // × 16 + 8 = 176 triangles.
            index0 = CurrentVertexNumber +
                     ((latitudes[sphereComplexity.GetHashCode()] - 1) *
                      longitudes[sphereComplexity.GetHashCode()]);
            index1 = CurrentVertexNumber +
                     (latitudes[sphereComplexity.GetHashCode()] *
                      longitudes[sphereComplexity.GetHashCode()]);
            for (int longitudeNumber = 0;
                 longitudeNumber < longitudes[sphereComplexity.GetHashCode()];
                 longitudeNumber++)
            {
                mesh.TriangleIndices.Add(index0 + longitudeNumber);
                mesh.TriangleIndices.Add(index1 + longitudeNumber);
                mesh.TriangleIndices.Add(index0 + ((longitudeNumber + 1) %
                                                   longitudes[sphereComplexity.GetHashCode()]));
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this without
        /// arguments.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Cancelling the dialog reports false to whoever listens on CloseRequested.
        /// </summary>
        public void ModalDialogCancelled()
        {
            CloseRequested?.Invoke(false);
        }

        /// <summary>
        /// Dialog buttons: only the "Exit" button is shown and enabled; "Cancel" is hidden and
        /// disabled.
        /// </summary>
        public string ContentForModalDialogTrue => "Exit";
        public string ContentForModalDialogFalse => "Cancel";
        public bool ShowModalDialogTrue => true;
        public bool ShowModalDialogFalse => false;
        public bool IsModalDialogFalseEnabled => false;
        public bool IsModalDialogTrueEnabled => true;
        public bool IsModalDialogTrueDefault => false;
    }
}

/*
 * Runs the batch collision sweep on a background task. Each batch item is validated, checked
 * against its own voxels, and then compared with processed items and with earlier items in the
 * same list. Candidates are first pruned by bounding box, and the remaining voxel positions are
 * tested through the shared BatchCollisionModel. Every dependency found is recorded on both items,
 * and each item's state is set to match. Starting a sweep cancels and waits for any unfinished
 * one, then swaps in a fresh CancellationTokenSource. LatestLocationCollisionCalculation holds the
 * index where a sweep was cancelled, and is also set when the last item finishes the self-check or
 * dependency path.
 */
using Telvanex.Actions.Print3D;
using Telvanex.Controls.Dialogs;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static Telvanex.Actions.Print3D.BatchItem<Telvanex.Actions.Print3D.PrintJobBase>;

namespace Telvanex.CollisionChecking
{
    public class CollisionChecker
    {
        /// <summary>
        /// The running sweep reads this field at each check rather than caching one token, and
        /// ResetCancellationToken replaces it between sweeps.
        /// </summary>
        internal CancellationTokenSource CancellationTokenSourceForCollision;

        private readonly BatchCollisionModel model;

        private readonly ILog logger;

        /// <summary>
        /// CheckItemsForCollision inspects this task to cancel and await an unfinished sweep before
        /// starting the next.
        /// </summary>
        public Task CollisionCheckingTask;

        /// <summary>
        /// Backing field of LatestLocationCollisionCalculation; the property adds no logic, so
        /// writing either one is equivalent.
        /// </summary>
        public int _latestLocationCollisionCalculation;
        public int LatestLocationCollisionCalculation
        {
            get { return _latestLocationCollisionCalculation; }
            set
            {
                _latestLocationCollisionCalculation = value;
            }
        }

        /// <summary>
        /// A null model is rejected at once, and the model and logger stay fixed for the checker's
        /// lifetime.
        /// </summary>
        public CollisionChecker(BatchCollisionModel model)
        {
            CancellationTokenSourceForCollision = new CancellationTokenSource();
            this.model = model ?? throw new ArgumentNullException(nameof(model));
            logger = LogFactory.GetLogger(typeof(CollisionChecker));
        }

        public BatchCollisionModel Model
        {
            get { return model; }
        }

        /// <summary>
        /// Makes newBatchItem depend on every item the model reports as colliding with it. The new
        /// item's unprocessed moves give the padding diameter and its reduced point set. Each other
        /// item not already depended on contributes its reduced moves as StructureBatchItem points,
        /// and areBatchItemsProcessed selects which of its moves are read. Empty input, a moveless
        /// file or cancellation returns without any change.
        /// </summary>
        public void CheckForCollisionsAndDistributeDependencies(BatchItem<PrintJobBase> newBatchItem, IList<BatchItem<PrintJobBase>> batchItems, bool areBatchItemsProcessed,CancellationToken ct)
        {
            if (batchItems.Count() == 0)
            {
                return;
            }

            IList<MoveInstruction> allMovedInXYpositionsNewBatchItem = newBatchItem.Job.GetAbsoluteMoveInstructions(false);
            // A file with no moves has nothing to test, so no dependencies are added.
            if (allMovedInXYpositionsNewBatchItem.Count == 0) return;
            var paddingDiameter = model.GetPaddingDiameter(allMovedInXYpositionsNewBatchItem);
            // The new file is reduced with the flag false while the items below pass true, so the
            // two sides are reduced differently.
            var reducedNewBatchItem = model.Reduce(allMovedInXYpositionsNewBatchItem, false);

            if (ct.IsCancellationRequested) return;

            List<StructureBatchItem> allStructureBatchItems = new List<StructureBatchItem>();
            for (int i = 0; i < batchItems.Count(); i++)
            {
                if (ct.IsCancellationRequested) return;
                // Items already depended on, for example through a bounding-box overlap, are not
                // tested again here.
                if (!newBatchItem.BatchItemsFileDependsOn.Contains(batchItems[i]))
                {
                    var allMovedInXYBatchItemsPosition = batchItems[i].Job.GetAbsoluteMoveInstructions(areBatchItemsProcessed);
                    if (allMovedInXYBatchItemsPosition.Count != 0)
                    {
                        foreach (MoveInstruction prop in model.Reduce(allMovedInXYBatchItemsPosition, true))
                        {
                            // Each point keeps its owning item so a collision can be traced back
                            // to that file.
                            allStructureBatchItems.Add(new StructureBatchItem { X = prop.X, Y = prop.Y, Z = prop.Z, BatchItem = batchItems[i] });
                        }
                    }
                }
            }
            if (allStructureBatchItems.Count == 0) return;

            var clearanceParts = new HashSet<ClearancePart>();
            // clearanceParts is filled by this call and is read only by the log line below.
            var includedBatchItems = model.FindCollidingPriorItems(reducedNewBatchItem, allStructureBatchItems, paddingDiameter, clearanceParts, ct);

            if (ct.IsCancellationRequested) return;
            foreach (var includedBatchItem in includedBatchItems)
            {
                // Links both directions: the new item lists the earlier one as a dependency and
                // the earlier one lists the new item as dependent.
                AddDependencie(newBatchItem, includedBatchItem);
            }

            // The user needs to see the part a collision is attributed to,
            // not merely that one occurred, hence the log line.
            if (includedBatchItems.Count > 0)
            {
                logger.Info(
                    $"'{newBatchItem.Job?.Name}' collides with {includedBatchItems.Count} earlier file(s); " +
                    $"limiting part(s): {DescribeParts(clearanceParts)}.");
            }
        }

        /// <summary>
        /// Looks for a geometric collision WITHIN the file itself, returning true when found.
        /// The cross-file pass above only tests a file against OTHER files, so two parts in the
        /// same file that want the same spot were never examined against each other.
        /// Finding one marks the file rather than raising, so a sweep over a whole batch reports
        /// every offender rather than stopping at the first.
        /// </summary>
        public bool CheckFileAgainstItself(BatchItem<PrintJobBase> batchItem, CancellationToken ct)
        {
            // Reads the unprocessed moves, as the new file does in the cross-file pass.
            IList<MoveInstruction> voxels = batchItem.Job.GetAbsoluteMoveInstructions(false);
            // Fewer than two voxels cannot collide with one another.
            if (voxels.Count < 2) return false;

            double paddingDiameter = model.GetPaddingDiameter(voxels);

            var parts = new HashSet<ClearancePart>();
            int first;
            // first receives a zero-based voxel index, and the message adds one, so index 0 is
            // reported as voxel 1.
            int hits = model.CountSelfCollisions(voxels, paddingDiameter, parts, out first, ct);
            if (hits == 0) return false;

            string detail =
                $"This print file collides with its own earlier voxels at {hits} descent " +
                $"point(s), the first at voxel {first + 1}. Limiting part(s): {DescribeParts(parts)}.\r\n\r\n" +
                "Reorder the voxel sequence so that taller neighbouring material is printed after, not before.";

            logger.Warn("'" + batchItem.Job?.Name + "': " + detail);
            // The message travels inside an exception object that is stored on the item, not
            // thrown.
            batchItem.SetValidationOutcome(States.Collided, new InvalidOperationException(detail));
            return true;
        }

        /// <summary>
        /// Renders an attribution set as readable part names (e.g. "Pyramid tip, Cantilever"),
        /// in their canonical order so the log reads consistently.
        /// </summary>
        private static string DescribeParts(ICollection<ClearancePart> parts)
        {
            // A null or empty set prints as (unspecified) rather than as an empty string.
            if (parts == null || parts.Count == 0) return "(unspecified)";

            // Ordering by the numeric enum value makes a set print the same whatever order the
            // HashSet yields, and parts without a name are dropped.
            return string.Join(", ",
                parts.OrderBy((ClearancePart p) => (int)p)
                     .Select((ClearancePart p) => ClearancePartNames.NameOf(p))
                     .Where((string n) => n != null));
        }


        /// <summary>
        /// This method makes no check for an existing entry.
        /// CheckForCollisionsAndDistributeDependencies skips items already depended on before
        /// testing them.
        /// </summary>
        public void AddDependencie(BatchItem<PrintJobBase> dependentItem, BatchItem<PrintJobBase> otherItem)
        {
            dependentItem.BatchItemsFileDependsOn.Add(otherItem);
            otherItem.DependentBatchItems.Add(dependentItem);
        }


        /// <summary>
        /// Filters batchItems in place. Items whose box overlaps the new item's box become
        /// dependencies and are removed. Items outside even the model's expanded box are removed as
        /// out of reach. Only items in the margin band stay for the voxel test. The caller passes
        /// freshly built lists, so these removals leave the batch itself untouched.
        /// </summary>
        public void BoundingBoxComparisonAndDependenciesDistribution(BatchItem<PrintJobBase> newBatchItem, IList<BatchItem<PrintJobBase>> batchItems, CancellationToken ct)
        {
            // i advances only when an item is kept, because RemoveAt shifts the next item into
            // slot i.
            for (int i = 0; i < batchItems.Count;)
            {
                if (newBatchItem.Job.GetBoundingBox().CheckForCollisionBetweenTwoBases(batchItems[i].Job.GetBoundingBox()))
                {
                    AddDependencie(newBatchItem, batchItems[i]);
                    batchItems.RemoveAt(i);
                }
                else
                {
                    // The candidate's box is the one that gets expanded, not the new item's box.
                    BoundingBox extendedBoundingBox = model.GetExpandedBoundingBox(batchItems[i].Job.GetBoundingBox());
                    if (!newBatchItem.Job.GetBoundingBox().CheckForCollisionBetweenTwoBases(extendedBoundingBox))
                    {
                        batchItems.RemoveAt(i);
                    }
                    else
                    {
                        i = i + 1;
                    }
                }
                // Cancellation is checked after each item, so the list can be left partly
                // filtered.
                if (ct.IsCancellationRequested) break;
            }
        }


        /// <summary>
        /// Starts a background sweep from startingItem, with negatives clamped to 0, and returns
        /// once the task is queued. progress receives i + 1 after every item, skipped ones
        /// included. validate gives each item's outcome, and if it throws, only that item is marked
        /// faulted.
        /// </summary>
        public void CheckItemsForCollision(IList<BatchItem<PrintJobBase>> batchItems, IList<BatchItem<PrintJobBase>> processedBatchItems,
             Func<BatchItem<PrintJobBase>, ValidationOutcome> validate, int startingItem = 0, IProgress<int> progress = null)
        {
            // The old task is cancelled and awaited before its token source is replaced, so it
            // finishes before the new loop starts.
            if (CollisionCheckingTask != null && !CollisionCheckingTask.IsCompleted)
            {
                CancellationTokenSourceForCollision.Cancel();
                try
                {
                    CollisionCheckingTask.Wait();
                }
                catch (AggregateException) { } // this is what's expected if the collision was canceled
                ResetCancellationToken();
            }

            startingItem = Math.Max(0, startingItem);

            // The loop runs on a pool thread, and all state changes to items happen from here.
            CollisionCheckingTask = Task.Run(() =>
            {
                try
                {
                    for (int i = startingItem; i < batchItems.Count; i++)
                    {
                        // Items not for processing keep their state but still count toward
                        // progress.
                        if (batchItems[i].IsNotForProcessing) { progress?.Report(i + 1); continue; }

                        // Convert flags into an atomic, internally-consistent outcome. Validation
                        // is isolated per item so one wayward definition cannot strand the rest.
                        ValidationOutcome outcome;
                        try { outcome = validate(batchItems[i]); }
                        catch (Exception ex)
                        {
                            logger.Error($"Validation failed for batch item at index {i}", ex);
                            batchItems[i].SetValidationOutcome(BatchItem<PrintJobBase>.States.FaultedUnprocessed, ex);
                            progress?.Report(i + 1);
                            continue;
                        }

                        // Off-area or already-faulted outcomes copy the validator's state and
                        // exception, and skip all collision steps.
                        if (outcome.State == BatchItem<PrintJobBase>.States.NotInPrintingArea ||
                            outcome.State == BatchItem<PrintJobBase>.States.FaultedUnprocessed)
                        {
                            batchItems[i].SetValidationOutcome(outcome.State, outcome.Exception);
                            progress?.Report(i + 1); continue;
                        }

                        // For a parameter or action job, only State is set, without
                        // SetValidationOutcome or any exception.
                        if (outcome.State == BatchItem<PrintJobBase>.States.ParameterJob || outcome.State == BatchItem<PrintJobBase>.States.ActionJob)
                        {
                            // Not real print jobs. They never collide, and they must not
                            // participate in the structure checks below.
                            batchItems[i].State = outcome.State;
                            progress?.Report(i + 1); continue;
                        }

                        // The cross-file pass only ever tests this file against OTHER files.
                        // Two parts inside the same file that want the same spot were never
                        // examined against each other, so the file is also checked against itself.
                        // A file that fails here is marked and skipped; finding it need not stop the sweep.
                        try
                        {
                            // A self-collided item is already marked Collided by
                            // CheckFileAgainstItself and gets no cross-file dependencies.
                            if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested
                                && CheckFileAgainstItself(batchItems[i], CancellationTokenSourceForCollision.Token))
                            {
                                // The self-check path also records the last index, so callers see
                                // the sweep reached the end.
                                if (i == batchItems.Count - 1)
                                {
                                    LatestLocationCollisionCalculation = i;
                                }
                                progress?.Report(i + 1);
                                continue;
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            logger.Error($"Within-file collision check failed for batch item at index {i}", ex);
                            batchItems[i].SetValidationOutcome(BatchItem<PrintJobBase>.States.FaultedUnprocessed, ex);
                            progress?.Report(i + 1);
                            continue;
                        }

                        // The item shows as in progress until its final state below, or until a
                        // failure path overwrites it.
                        batchItems[i].State = BatchItem<PrintJobBase>.States.CollisionCheckIsInProgress;

                        //Needed to Optimize In Batch Calculation
                        var processedBatchItemsWithoutIssues = processedBatchItems.Where(x =>
                                        !x.IsStructureOutsidePrintingArea && !x.IsNotForProcessing && !x.IsFaulted &&
                                        !x.IsParameterJob && !x.IsActionJob).ToList();
                        // Only items before i are candidates, since later items compare against
                        // this one on their own turn. Both lists are new copies that the box pass
                        // then shrinks.
                        var nextBatchItems = batchItems.Take(i).Where(x =>
                            !x.IsStructureOutsidePrintingArea && !x.IsNotForProcessing && !x.IsFaultedUnprocessed &&
                            !x.IsFaulted && !x.IsParameterJob && !x.IsActionJob).ToList();

                        try
                        {
                            // The box pass runs first and removes overlapping items, which are now
                            // dependencies, and distant ones, so the voxel pass only sees the
                            // margin band.
                            if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
                                BoundingBoxComparisonAndDependenciesDistribution(batchItems[i], processedBatchItemsWithoutIssues, CancellationTokenSourceForCollision.Token);
                            if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
                                BoundingBoxComparisonAndDependenciesDistribution(batchItems[i], nextBatchItems, CancellationTokenSourceForCollision.Token);

                            // Processed items are read with areBatchItemsProcessed true, and
                            // earlier items of this sweep with false.
                            if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
                                CheckForCollisionsAndDistributeDependencies(batchItems[i], processedBatchItemsWithoutIssues, true, CancellationTokenSourceForCollision.Token);
                            if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
                                CheckForCollisionsAndDistributeDependencies(batchItems[i], nextBatchItems, false, CancellationTokenSourceForCollision.Token);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            // Without this, an exception here would abort the entire line and strand
                            // every item after i as NotProcessed with no record of what failed (5.4.17.5).
                            logger.Error($"Collision check failed for batch item at index {i}", ex);
                            // Partial links from the failed item are dropped, so it ends faulted
                            // with empty dependency lists.
                            batchItems[i].RemoveDependencies();
                            batchItems[i].BatchItemsFileDependsOn.Clear();
                            batchItems[i].DependentBatchItems.Clear();
                            batchItems[i].SetValidationOutcome(
                                BatchItem<PrintJobBase>.States.FaultedUnprocessed, ex);
                            progress?.Report(i + 1);
                            continue;
                        }

                        // A cancel during this item's checks may leave its dependencies
                        // incomplete. They are cleared, the initial state is restored, and the
                        // index is stored as the point where the sweep stopped.
                        if (CancellationTokenSourceForCollision.Token.IsCancellationRequested)
                        {
                            batchItems[i].RemoveDependencies();
                            batchItems[i].BatchItemsFileDependsOn.Clear();
                            batchItems[i].DependentBatchItems.Clear();
                            batchItems[i].SetValidationOutcome(batchItems[i].InitialState, null);
                            LatestLocationCollisionCalculation = i;
                            break;
                        }

                        // Any dependency, whether from a box overlap or a voxel collision, marks
                        // the item Collided; otherwise it returns to its initial state.
                        if (batchItems[i].BatchItemsFileDependsOn.Count > 0)
                            batchItems[i].State = BatchItem<PrintJobBase>.States.Collided;
                        else
                            batchItems[i].SetValidationOutcome(batchItems[i].InitialState, null);

                        if (i == batchItems.Count - 1)
                        {
                            LatestLocationCollisionCalculation = i;
                        }

                        progress?.Report(i + 1);
                    }
                }
                catch (OperationCanceledException) { /* normal Cancel path */ }
                catch (Exception ex)
                {
                    // Any uncaught exception would otherwise wedge every item this line
                    // still held at "Collision checking…" forever (5.4.17.5).
                    logger.Error("Collision checking task faulted", ex);

                    // Every item in the list is marked faulted, including ones already finished in
                    // this sweep.
                    foreach (var dp in batchItems)
                        dp.SetValidationOutcome(
                            BatchItem<PrintJobBase>.States.FaultedUnprocessed, ex);

                    // The dialog is posted to the UI dispatcher because this runs on a pool
                    // thread, and it is skipped when no Application exists.
                    Application.Current?.Dispatcher.BeginInvoke(() =>
                        CustomMessageBox.Show("Error",
                            "An error occurred during collision checking.",
                            "Collision Check Error", MessageBoxButton.OK,
                            CustomMessageBoxImage.Error));
                }
            });

        }

        /// <summary>
        /// The new source is installed before the old one is disposed, so the field never holds a
        /// disposed source.
        /// </summary>
        public void ResetCancellationToken()
        {
            var oldCts = CancellationTokenSourceForCollision;
            CancellationTokenSourceForCollision = new CancellationTokenSource();
            oldCts.Dispose();
        }

    }
}

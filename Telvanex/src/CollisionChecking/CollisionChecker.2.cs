/*
 * Works out on a background task which other print jobs each batch item collides with, and records
 * each collision as a two-way dependency. For each item, processed items and earlier items in the
 * list are first sorted by bounding box. An overlapping box becomes a dependency at once, and an
 * item whose box misses the consumable-expanded box is dropped. The rest are compared voxel by
 * voxel: each job's moves are cut to one point per X/Y column and thinned, and the consumable's
 * clearance decides which structures collide. One shared cancellation source stops the run and
 * undoes the current item's partial dependencies.
 */
using Telvanex.Actions.Print3D;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Telvanex.CollisionChecking
{
	public class CollisionChecker
	{
		/// <summary>
		/// Once cancelled it stays cancelled, so ResetCancellationToken must install a new source
		/// before another run can do any work.
		/// </summary>
		internal CancellationTokenSource CancellationTokenSourceForCollision;
		private readonly ILog logger;
		private IConsumableGeometry ConsumableGeometry;

		public Task CollisionCheckingTask;
		/// <summary>
		/// Holds the index where the last run was cancelled, or the last index when a run reached
		/// the end.
		/// </summary>
		public int _latestLocationCollisionCalculation;
		public int LatestLocationCollisionCalculation { get => _latestLocationCollisionCalculation; set => _latestLocationCollisionCalculation = value; }

		public CollisionChecker(IConsumableGeometry consumableGeometry)
		{
			CancellationTokenSourceForCollision = new CancellationTokenSource();
			ConsumableGeometry = consumableGeometry;
			logger = LogFactory.GetLogger(typeof(FunctionsUsedInPrinting3DAndListTool));
		}

		public void CheckForCollisionsAndDistributeDependencies(BatchItem<PrintJobBase> newBatchItem, IList<BatchItem<PrintJobBase>> batchItems,
		bool areBatchItemsProcessed, CancellationToken ct)
		{
			// With nothing to compare against, no dependency can arise.
			if (batchItems.Count() == 0)
			{
				return;
			}

			newBatchItem.Job.GetStartPos();
			var auxiliaryStructures = new List<StructureBatchItem>();
			var newStructures = new List<StructureBatchItem>();
			// The ascending Z sort plus grouping by X/Y keeps each column's lowest point: points
			// (5,5,3) and (5,5,1) reduce to (5,5,1).
			var reducedNewStructure = newBatchItem.Job.GetAbsoluteMoveInstructions(false).ToList().OrderBy(x => x.Z).ToList().GroupBy(x => new System.Tuple<double, double>(x.X, x.Y)).Select(x => x.FirstOrDefault()).ToList();
			ReduceVoxels(ref reducedNewStructure, ct);

			if (ct.IsCancellationRequested)
				return;

			newStructures.AddRange(reducedNewStructure.Select(x => new StructureBatchItem() { X = x.X, Y = x.Y, Z = x.Z, BatchItem = newBatchItem }));

			for (int i = 0; i < batchItems.Count(); i++)
			{
				// Descending Z keeps each column's highest point of the other job instead.
				var auxBatchItemPos = batchItems[i].Job.GetAbsoluteMoveInstructions(areBatchItemsProcessed).OrderByDescending(x => x.Z).ToList().
				GroupBy(x => new System.Tuple<double, double>(x.X, x.Y)).Select(x => x.FirstOrDefault()).ToList();

				ReduceVoxels(ref auxBatchItemPos, ct);
				//Add into the structure list all voxels that have NOT been identified through the bounding box collision check as positive for being NOT in collision
				auxiliaryStructures.AddRange(auxBatchItemPos.Select(x => new StructureBatchItem() { X = x.X, Y = x.Y, Z = x.Z, BatchItem = batchItems[i] }));

				if (ct.IsCancellationRequested)
					return;
			}



			foreach (var newStructure in newStructures)
			{
				var stuffToProcess = new List<StructureBatchItem>();
				if (ct.IsCancellationRequested)
					return;
				foreach (var structure in auxiliaryStructures)
				{
					if (!newBatchItem.BatchItemsFileDependsOn.Contains(structure.BatchItem))
					{
						// Only items the new item does not yet depend on are kept, and only voxels
						// at or above the new voxel's height.
						if ((structure.Z) >= (newStructure.Z ))
						{
							stuffToProcess.Add(structure);
						}
					}
					if (ct.IsCancellationRequested)
						return;
				}

				// The new voxel goes last; the loop below reads clearances only for the entries
				// before it.
				stuffToProcess.Add(newStructure);
				if(stuffToProcess.Count() > 0)
				{
					

					double[] clearanceForBottomStructureAndNewStructure = ConsumableGeometry.Clearance(stuffToProcess);
					if (stuffToProcess.Count() > 0)
					{
						for (int k = 0; k < stuffToProcess.Count() - 1; k++)
						{
							if (clearanceForBottomStructureAndNewStructure[k] < 0)
							{
								if (ct.IsCancellationRequested)
									return;

								AddDependencie(newBatchItem, stuffToProcess[k].BatchItem);
								// One negative clearance is enough for a job, so the following
								// entries from the same job are skipped. For example, with A, A, B
								// and a negative value at 0, A is added and the scan resumes at B.
								while (k < stuffToProcess.Count() - 1 && stuffToProcess[k].BatchItem.Job == stuffToProcess[k + 1].BatchItem.Job)
								{
									k++;
									if (ct.IsCancellationRequested)
										return;
								}
							}
						}
					}
				}
				
			}
		}

		public void AddDependencie(BatchItem<PrintJobBase> dependentItem, BatchItem<PrintJobBase> otherItem)
		{
			// Both sides are updated so the link can be walked either way; nothing here prevents
			// duplicates.
			dependentItem.BatchItemsFileDependsOn.Add(otherItem);
			otherItem.DependentBatchItems.Add(dependentItem);
		}

		public void BoundingBoxComparisonAndDependenciesDistribution(BatchItem<PrintJobBase> newBatchItem, IList<BatchItem<PrintJobBase>> batchItems, CancellationToken ct)
		{
			int i = 0;
			while (i < batchItems.Count())
			{
				// An overlapping box is a dependency at once. Removing the item from the caller's
				// filtered copy keeps the voxel check from repeating it.
				if (newBatchItem.Job.GetBoundingBox().CheckForCollisionBetweenTwoBases(batchItems[i].Job.GetBoundingBox()))
				{
					AddDependencie(newBatchItem, batchItems[i]);
					batchItems.RemoveAt(i);

				}
				else if (!newBatchItem.Job.GetBoundingBox().CheckForCollisionBetweenTwoBases(ConsumableGeometry.GetExpandedBoundingBox(batchItems[i].Job.GetBoundingBox())))
				{
					// The item's box does not even reach the consumable-expanded box, so it is
					// dropped. Only items that touch the expanded box but not the plain one are
					// left for the voxel check.
					batchItems.RemoveAt(i);
				}
				else
				{
					// The index advances only when nothing was removed, because RemoveAt shifts
					// the next item into slot i.
					i++;
				}

				if (ct.IsCancellationRequested)
					break;
			}
		}

		public void CheckItemsForCollision(IList<BatchItem<PrintJobBase>> batchItems, IList<BatchItem<PrintJobBase>> processedBatchItems, Func<BatchItem<PrintJobBase>, BatchItem<PrintJobBase>.States> validate, int startingItem = 0)
		{
			CollisionCheckingTask = Task.Run(() =>
			{
				try
				{
					for (int i = startingItem; i < batchItems.Count(); i++)
					{
						if (!batchItems[i].IsNotForProcessing)
						{
							if (validate(batchItems[i]) == BatchItem<PrintJobBase>.States.NotInPrintingArea)
							{
								batchItems[i].State = BatchItem<PrintJobBase>.States.NotInPrintingArea;
							}
							else if (validate(batchItems[i]) == BatchItem<PrintJobBase>.States.FaultedUnprocessed)
							{
								batchItems[i].State = BatchItem<PrintJobBase>.States.FaultedUnprocessed;
							}
							else
							{
								batchItems[i].State = BatchItem<PrintJobBase>.States.CollisionCheckIsInProgress; //Checker is already calculating..

								// Each item is checked against processed items and against items
								// before it in this list (Take(i)). Later items are never checked.
								var batchItemsAlreadyBuilt = processedBatchItems.Where(x => !x.IsStructureOutsidePrintingArea && !x.IsNotForProcessing && !x.IsFaulted).
								ToList();
								var batchItemsToBeBuilt = batchItems.Take(i).Where(x => !x.IsStructureOutsidePrintingArea && !x.IsNotForProcessing && !x.IsFaultedUnprocessed).
								ToList();

								if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
								{
									BoundingBoxComparisonAndDependenciesDistribution(batchItems[i], batchItemsAlreadyBuilt, CancellationTokenSourceForCollision.Token);
								}
								if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
								{
									BoundingBoxComparisonAndDependenciesDistribution(batchItems[i], batchItemsToBeBuilt, CancellationTokenSourceForCollision.Token);
								}
								if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
								{
									CheckForCollisionsAndDistributeDependencies(batchItems[i], batchItemsAlreadyBuilt, true, CancellationTokenSourceForCollision.Token);
								}
								if (!CancellationTokenSourceForCollision.Token.IsCancellationRequested)
								{
									CheckForCollisionsAndDistributeDependencies(batchItems[i], batchItemsToBeBuilt, false, CancellationTokenSourceForCollision.Token);
								}

								// Partial dependencies of the interrupted item are undone and its
								// state restored, so the index saved below is where work stopped.
								if (CancellationTokenSourceForCollision.Token.IsCancellationRequested)
								{
									batchItems[i].RemoveDependencies();
									batchItems[i].BatchItemsFileDependsOn.Clear();
									batchItems[i].DependentBatchItems.Clear();
									batchItems[i].State = batchItems[i].InitialState;
									LatestLocationCollisionCalculation = i;
									break;
								}
								// Any remaining dependency marks the item Collided; otherwise it
								// returns to its initial state.
								if (batchItems[i].BatchItemsFileDependsOn.Count > 0)
								{
									batchItems[i].State = BatchItem<PrintJobBase>.States.Collided;
								}
								else
								{
									batchItems[i].State = batchItems[i].InitialState;
								}
								if (i == batchItems.Count() - 1)
								{
									LatestLocationCollisionCalculation = i;
								}
							}
						}
					}
				}
				catch (OperationCanceledException) 
				{

				}
				catch (Exception ex) 
				{
					logger.Error("Collision checking task faulted", ex);
					// The message box runs on the UI dispatcher because this code runs on a
					// thread-pool task.
					Application.Current.Dispatcher.Invoke(() =>
					{
						_ = CustomMessageBox.Show(
						    "Error",
						    "An error occurred during collision checking.",
						    "Collision Check Error",
						    MessageBoxButton.OK,
						    CustomMessageBoxImage.Error,
						    "");
					});
					// After an unexpected failure, every item is marked FaultedUnprocessed and
					// carries the exception, not just the one being checked.
					foreach (var item in batchItems)
					{
						item.State = BatchItem<PrintJobBase>.States.FaultedUnprocessed;
						item.Exception = ex;
					}
				}
								
			});
		}

		/// <summary>
		/// Compares the current kept point with the next one. A neighbour within 2 in both X and Y
		/// at equal Z is removed. From (0,0,1),(1.5,0,1),(3,0,1), the second point is removed, and
		/// the third stays because it is 3 from the first.
		/// </summary>
		public void ReduceVoxels(ref List<MoveInstruction> instructions,CancellationToken token)
		{
			int beginningIndex = 0;
			int secondIndex = 1;

			while (secondIndex < instructions.Count)
			{
				if (Math.Abs(instructions[secondIndex].X - instructions[beginningIndex].X)
				<= 2.000d && Math.Abs(instructions[secondIndex].Y - instructions[beginningIndex].Y) <= 2.0000d
				&& instructions[secondIndex].Z == instructions[beginningIndex].Z)
				{
					instructions.RemoveAt(secondIndex);
				}
				else
				{
					beginningIndex++;
					secondIndex = beginningIndex + 1;
				}

				if (token.IsCancellationRequested)
					break;
			}
		}

		public void ResetCancellationToken()
		{
			var currentCancellationTokenSource = CancellationTokenSourceForCollision;
			CancellationTokenSourceForCollision = new CancellationTokenSource();
			// The old source is disposed only after the field points to the new one.
			currentCancellationTokenSource.Dispose();
		}
	}


	/// <summary>
	/// One voxel of a job, tagged with the batch item it belongs to, so that a clearance result can
	/// be traced back to its job.
	/// </summary>
	public class StructureBatchItem
	{
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }

		public BatchItem<PrintJobBase> BatchItem { get; set; }
	}
}
